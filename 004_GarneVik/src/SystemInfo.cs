/*
 * Shows facts about the running machine in one text box. On load and from the system button it
 * lists environment values and per-drive figures. The CPU, drives and video buttons instead list
 * every property of every instance of one WMI class. Both text builders catch exceptions at each
 * level, so a failure leaves out the affected lines and returns whatever text was built so far
 * instead of throwing into the event handlers.
 */
using System;
using System.IO;
using System.Management;
using System.Text;
using System.Windows.Forms;

namespace GarneVik
{
    public partial class SystemInfo : Form
    {
        public SystemInfo()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Builds CRLF-separated lines, with tabs indenting the OS and drive details. The outer
        /// catch ends the list early: anything after the failing call is left out, but the text
        /// already built is still returned.
        /// </summary>
        private string BaseSystemInformation()
        {
            StringBuilder info = new StringBuilder(string.Empty);
            try
            {
                info.AppendFormat("Operating System:\r\n\t{0}\r\n", Environment.OSVersion);
                if (Environment.Is64BitOperatingSystem)
                {
                    info.AppendFormat("\t64 Bit Operating System\r\n");
                }
                else
                {
                    info.AppendFormat("\t32 Bit Operating System\r\n");
                }
                info.AppendFormat("System Directory:  {0}\r\n", Environment.SystemDirectory);
                info.AppendFormat("Processor Count:  {0}\r\n", Environment.ProcessorCount);
                info.AppendFormat("User Domain Name:  {0}\r\n", Environment.UserDomainName);
                info.AppendFormat("User Name: {0}\r\n", Environment.UserName);
                info.AppendFormat("Logical Drives:\r\n");
                // Drive arguments are all evaluated before AppendFormat runs, so a drive whose
                // VolumeLabel, DriveFormat or sizes throw (for example, an empty removable drive)
                // adds no partial lines and is skipped whole.
                foreach (DriveInfo drive in DriveInfo.GetDrives())
                {
                    try
                    {
                        info.AppendFormat("\t Drive: {0}\r\n\t\t VolumeLabel: {1}\r\n\t\t DriveType: {2}\r\n\t\t DriveFormat: {3}\r\n\t\t TotalSize: {4}\r\n\t\t AvailableFreeSpace: {5}\r\n",
                            drive.Name, drive.VolumeLabel, drive.DriveType, drive.DriveFormat, drive.TotalSize, drive.AvailableFreeSpace);
                    }
                    catch
                    {
                    }
                }
                info.AppendFormat("System Page Size:  {0}\r\n", Environment.SystemPageSize);
                info.AppendFormat("Version:  {0}", Environment.Version);
            }
            catch
            {
            }
            return info.ToString();
        }

        /// <summary>
        /// For each instance of the named WMI class, writes one "Name:  value" line per property,
        /// with a blank line after each instance.
        /// </summary>
        private string DeviceInformation(string wmiClassName)
        {
            StringBuilder info = new StringBuilder(string.Empty);
            try
            {
                // An invalid class name makes the query fail; the outer catch then returns an
                // empty string or only the instances already listed.
                using (ManagementClass managementClass = new ManagementClass(wmiClassName))
                using (ManagementObjectCollection instances = managementClass.GetInstances())
                {
                    // Property names come from the class definition, so every instance is printed
                    // against the same list of names.
                    PropertyDataCollection properties = managementClass.Properties;
                    foreach (ManagementObject instance in instances)
                    {
                        using (instance)
                        {
                            foreach (PropertyData property in properties)
                            {
                                try
                                {
                                    // A property whose value is null throws on ToString; the catch
                                    // drops just that line, so null properties are left out rather
                                    // than shown empty.
                                    info.AppendLine(property.Name + ":  " + instance.Properties[property.Name].Value.ToString());
                                }
                                catch
                                {
                                }
                            }
                        }
                        info.AppendLine();
                    }
                }
            }
            catch
            {
            }
            return info.ToString();
        }

        /// <summary>
        /// Fills the box once the form loads; it is the same text the system button produces.
        /// </summary>
        private void SystemInfo_Load(object sender, EventArgs e)
        {
            textBoxInfoDisplay.Text = BaseSystemInformation();
        }

        private void buttonSystem_Click(object sender, EventArgs e)
        {
            // The wait cursor shows only while the synchronous call blocks the UI thread. The
            // helper catches its own errors, so the reset to the default cursor below is reached.
            Cursor.Current = Cursors.WaitCursor;
            textBoxInfoDisplay.Text = BaseSystemInformation();
            Cursor.Current = Cursors.Default;
        }

        private void CPUButton_Click(object sender, EventArgs e)
        {
            Cursor.Current = Cursors.WaitCursor;
            textBoxInfoDisplay.Text = DeviceInformation("Win32_Processor");
            Cursor.Current = Cursors.Default;
        }

        private void buttonDrives_Click(object sender, EventArgs e)
        {
            Cursor.Current = Cursors.WaitCursor;
            textBoxInfoDisplay.Text = DeviceInformation("Win32_LogicalDisk");
            Cursor.Current = Cursors.Default;
        }

        private void buttonVideo_Click(object sender, EventArgs e)
        {
            Cursor.Current = Cursors.WaitCursor;
            textBoxInfoDisplay.Text = DeviceInformation("Win32_VideoController");
            Cursor.Current = Cursors.Default;
        }
    }
}
