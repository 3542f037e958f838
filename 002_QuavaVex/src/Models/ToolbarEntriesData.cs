/*
 * Maps one row of the toolbarEntries table for LINQ to SQL. A row holds a uid primary key, the
 * item_id of a toolbar item and that item's position.
 */
using System;
using System.Data.Linq;
using System.Data.Linq.Mapping;
using NLog;

namespace QuavaVex.Models
{
	[Table(Name = "toolbarEntries")]
	public class ToolbarEntriesData
	{
		[Column(IsPrimaryKey = true, Name = "uid")]
		public string uid { get; set; }

		[Column(Name = "item_id")]
		public int item_id { get; set; }

		[Column(Name = "position")]
		public int position { get; set; }

		/// <summary>
		/// The property named subject is stored in the nullable options column.
		/// </summary>
		[Column(Name = "options", CanBeNull = true)]
		public String subject { get; set; }
	}
}
