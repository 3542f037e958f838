/*
 * Describes one sound entry: title, category, wave type, local path, and a checksum that starts as
 * Guid.Empty.
 */
using QuavaVex.Util;
using System;

namespace QuavaVex.Models.Sounds
{
    public class SoundInfo
    {
        public string Title { get; set; }

        public string Category { get; set; }

        public Guid Checksum { get; set; } = Guid.Empty;

        public AudioHandler.WavFileEnum Type { get; set; }

        public string LocalPath { get; set; }
    }
}
