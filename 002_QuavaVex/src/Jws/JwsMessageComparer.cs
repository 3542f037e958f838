/*
 * Compares mail items by unique id; a null first item or null id gives false, even for two nulls,
 * and hashes to zero.
 */
using QuavaVex.MailInterfaces;
using System;
using System.Collections.Generic;
using HtmlAgilityPack;
using System.Net.Http;
using NLog;

namespace QuavaVex.Jws
{
	internal class JwsMessageComparer : IEqualityComparer<IMailInfo>
	{
		public bool Equals(IMailInfo x, IMailInfo y)
		{
			return x?.GetUniqueId()?.Equals(y?.GetUniqueId()) ?? false;
		}

		public int GetHashCode(IMailInfo obj)
		{
			return obj?.GetUniqueId()?.GetHashCode() ?? 0;
		}
	}
}
