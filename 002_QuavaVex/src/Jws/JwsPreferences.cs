/*
 * Models the vacation (away) preference as a JSON object with an id, a relative link and a value
 * holding the enabled flag, message and start and end dates in Unix seconds. The IsAway, IsNotAway
 * and IsSimpleAway flags are views over that one enabled flag and are left out of the JSON. Their
 * setters, Configure and Init do nothing to the value when it is null, apart from Init, which
 * first fills in a missing link or value.
 */
using QuavaVex.MailInterfaces;
using QuavaVex.Properties;
using QuavaVex.Util;
using Newtonsoft.Json;
using System;

namespace QuavaVex.Jws
{
	public class JwsPreferenceLink
	{
		public string type { get; set; }
		public string href { get; set; }

		public JwsPreferenceLink()
		{
			// empty
		}

		public JwsPreferenceLink(string prefName)
		{
			type = "RELATIVE";
			// Only prefName is filled in; the mailbox segment keeps the literal text [mailboxId].
			href = "/ws/v3/mailboxes/@.id==[mailboxId]/attributes/@.id==" + prefName;
		}
	}

	public class JwsVacationValue
	{
		public bool enabled { get; set; }
		public long startDate { get; set; }
		public long endDate { get; set; }
		public string messageBody { get; set; }

		public JwsVacationValue()
		{
			// empty
		}

		/// <summary>
		/// Builds a disabled value whose start and end are the same instant.
		/// </summary>
		public JwsVacationValue(DateTime startend)
		{
			enabled = false;
			endDate = startDate = DateUtil.ToUnixSeconds(startend);
		}
	}

	public class JwsVacationPreferences
	{
		const int VacationYears = 1;

		public string id { get; set; } = "vacationPreferences";
		public JwsPreferenceLink link { get; set; } = new JwsPreferenceLink("vacationPreferences");
		[JsonProperty("value")]
		public JwsVacationValue VacationValue { get; set; } = new JwsVacationValue();

		[JsonIgnore]
		public bool IsAway
		{
			get
			{
				return VacationValue?.enabled ?? false;
			}
			set
			{
				if (VacationValue != null)
				{
					VacationValue.enabled = value;
				}
			}
		}

		[JsonIgnore]
		public bool IsNotAway
		{
			get
			{
				// A null value reads as not away here and as not away in IsAway too, so the two
				// stay opposite.
				return VacationValue?.enabled ?? false ? false : true;
			}
			set
			{
				if (VacationValue != null)
				{
					VacationValue.enabled = !value;
				}
			}
		}

		[JsonIgnore]
		public bool IsSimpleAway
		{
			get
			{
				// Counts as simple away only when the body equals the resource text exactly; any
				// other message reads false.
				return VacationValue != null && VacationValue.enabled && VacationValue.messageBody == Resources.MailSettingAwaySimple;
			}
			set
			{
				if (VacationValue != null)
				{
					VacationValue.enabled = value;
					// Setting false only clears enabled; the message and dates are kept.
					if (value)
					{
						VacationValue.messageBody = Resources.MailSettingAwaySimple;
						var now = DateTime.Now;
						VacationValue.startDate = DateUtil.ToUnixSeconds(now);
						// The away window runs from now for VacationYears years, so setting it at
						// noon ends at noon one year later.
						VacationValue.endDate = DateUtil.ToUnixSeconds(now.AddYears(VacationYears));
					}
				}
			}
		}

		/// <summary>
		/// A null message keeps the existing body. The start is always reset to today at local
		/// midnight, and a null or MinValue end date becomes one year from that midnight.
		/// </summary>
		public void Configure(bool enabled, string message = null, DateTime? endDate = null)
		{
			if (VacationValue != null)
			{
				VacationValue.enabled = enabled;
				if (message != null)
				{
					VacationValue.messageBody = message;
				}
				var today = DateTime.Today;
				VacationValue.startDate = DateUtil.ToUnixSeconds(today);
				if (endDate == null || endDate == DateTime.MinValue)
				{
					endDate = today.AddYears(VacationYears);
				}
				VacationValue.endDate = DateUtil.ToUnixSeconds(endDate.Value);
			}
		}

		public void Init()
		{
			if (link == null)
			{
				link = new JwsPreferenceLink("vacationPreferences");
			}
			if (VacationValue == null)
			{
				// Uses the DateTime constructor, so a rebuilt value is disabled with start and end
				// both set to now.
				VacationValue = new JwsVacationValue(DateTime.Now);
			}
		}
	}
}
