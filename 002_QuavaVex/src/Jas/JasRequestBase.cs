/*
 * Base for request objects serialized by data contract; every request carries a session id.
 */
using System;
using System.Runtime.Serialization;

namespace QuavaVex.Jas
{
	// Serialization per http://msdn.microsoft.com/en-us/library/bb412179.aspx
	[DataContract]
	public abstract class JasRequestBase
	{
		private string sessionId;

		[DataMember(Name = "sid", IsRequired = true)]
		public string SessionId
		{
			// Created as a new GUID on first read and reused afterwards, so each instance keeps
			// one id.
			get
			{
				if (string.IsNullOrWhiteSpace(sessionId))
					this.sessionId = Guid.NewGuid().ToString();
				return this.sessionId;
			}
		}
	}
}
