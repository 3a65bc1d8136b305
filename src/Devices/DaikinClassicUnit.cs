/*
 * Controls one networked air-conditioning unit through plain-text HTTP queries whose replies are
 * comma-separated field=value pairs. Every poll and write first makes sure the device uuid is
 * registered with the unit, which is tracked per connection by the registered flag. poll reads the
 * unit's identity once, then the control info and control range, and hands them to apply, which
 * publishes them through the base class. write reads the current control info and merges the
 * requested change into it, so unchanged settings are sent back as they were. All traffic goes
 * through one HTTP client that is replaced by adjustAddress and dropped by muffle, and both polls
 * and writes run under _lock.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using SOLNOTEC.Support;

namespace SOLNOTEC.Devices
{
	/// <summary>
	/// A classic wall unit driven over its plain-text LAN protocol: a GET /aircon/get_control_info
	/// read and /aircon/set_control_info writes, after registering the device uuid with the unit.
	/// The device uuid is exposed in <see cref="Key"/>.
	/// </summary>
	public class DaikinClassicUnit : DaikinUnit
	{
		/// <summary>The header the adapter's uuid is sent in.</summary>
		public const string cUuidHeader = "X-Daikin-uuid";

		/// <summary>
		/// Matches word=value pairs where a value stops at the next comma, so "pow=1,stemp=" gives
		/// pow "1" and an empty stemp.
		/// </summary>
		private static readonly Regex cFieldRegex = new Regex(@"(\w+)=([^,]*)", RegexOptions.Compiled);

		private readonly string deviceUuid;
		private readonly string adapterUuid;
		private SOLNOTECHttp http;
		private string url = string.Empty;

		/// <summary>
		/// Holds the last control read that poll accepted; writeSmart uses it to see which smart
		/// flag is currently on.
		/// </summary>
		private Dictionary<string, string> lastInfo = new Dictionary<string, string>();

		/// <summary>
		/// Cleared whenever the address changes or the unit refuses a connection, which forces
		/// register to run again.
		/// </summary>
		private bool registered;
		private bool identityKnown;
		/// <summary>
		/// Makes a refused-connection warning appear only once per run of refusals; a successful
		/// request clears it.
		/// </summary>
		private bool refusedReported;

		/// <summary>
		/// The base class is given one of two fixed keys, chosen by whether a device uuid was
		/// supplied.
		/// </summary>
		internal DaikinClassicUnit(string aLabel, string aUrl, string aDeviceUuid, string aAdapterUuid) : base(aLabel, string.IsNullOrEmpty(aDeviceUuid) ? "classic_unknown" : "classic_bound")
		{
			deviceUuid = aDeviceUuid ?? string.Empty;
			adapterUuid = aAdapterUuid ?? string.Empty;
			adjustAddress(aUrl);
		}

		public string Url => url;

		private void setUrl(string aValue) => url = aValue;

		public string Key => deviceUuid;

		internal void adjustAddress(string aUrl)
		{
			onConsole?.Invoke("DaikinClassicUnit[" + Name + "].AdjustAddress:" + aUrl);

			// The old client is disposed and a new one built under the lock, so a running poll or
			// write never sees the client change mid-sequence.
			lock (_lock)
			{
				http?.Dispose();

				// Requests are made relative to the unit's root, so the address always ends in a slash.
				setUrl(aUrl.EndsWith("/") ? aUrl : aUrl + "/");

				http = new SOLNOTECHttp(false, true) { onConsole = onConsole, onException = onException };
				http.Link(Url, 5, "Daikin/V1");

				if (adapterUuid != string.Empty)
				{
					http.AddDefaultHeader(cUuidHeader, adapterUuid);
				}

				// A new client is a new connection, so the uuid must be registered again before
				// the next read or write.
				registered = false;

				// Address is only updated when the URL parses as absolute; otherwise the previous
				// value stays.
				if (Uri.TryCreate(Url, UriKind.Absolute, out Uri lUri))
				{
					Address = lUri.Host;
				}
			}
		}

		internal override void setConsole(Action<string> anAction)
		{
			base.setConsole(anAction);

			// Reads the field once, so a concurrent muffle setting it to null cannot slip in
			// between the check and the assignment.
			SOLNOTECHttp lHttp = http;

			if (lHttp != null)
			{
				lHttp.onConsole = anAction;
			}
		}

		internal override void muffle()
		{
			onConsole?.Invoke("DaikinClassicUnit[" + Name + "].Muffle");

			lock (_lock)
			{
				http?.Dispose();
				// Once this is null, fetch and send return null, so every poll and write fails
				// until adjustAddress builds a new client.
				http = null;
			}
		}

		// field=value pairs; the required name= field is moved to the outcome key. Null when the
		// input is empty or has no name= field.
		internal static Dictionary<string, string> parse(string anInput)
		{
			if (string.IsNullOrEmpty(anInput))
			{
				return null;
			}

			// Duplicate names keep the last value. Example: "name=X,pow=1,pow=0" gives pow "0" and
			// the outcome key "X".
			var lFields = new Dictionary<string, string>(StringComparer.Ordinal);

			foreach (Match lMatch in cFieldRegex.Matches(anInput.Trim()))
			{
				lFields[lMatch.Groups[1].Value] = lMatch.Groups[2].Value;
			}

			if (!lFields.TryGetValue("name", out string lOutcome))
			{
				return null;
			}

			lFields.Remove("name");

			if (lFields.ContainsKey("ssid"))
			{
				// The unit's name arrives percent-encoded, so it is decoded here and poll can use
				// it as the display name.
				lFields["ssid"] = Uri.UnescapeDataString(lFields["ssid"]);
			}

			lFields[DaikinUnit.cInfoOutcome] = lOutcome;

			return lFields;
		}

		private static string field(Dictionary<string, string> anInput, string aKey, string aDefault)
			=> anInput != null && anInput.TryGetValue(aKey, out string lValue) ? lValue : aDefault;

		private Dictionary<string, string> fetch(string anEndpoint, bool aNeedsAuth)
		{
			onConsole?.Invoke("DaikinClassicUnit[" + Name + "].Fetch:" + anEndpoint);

			// Uses a local copy so a muffle on another thread cannot null the client between the
			// check and the request.
			SOLNOTECHttp lHttp = http;

			if (lHttp == null)
			{
				return null;
			}

			string lBody = lHttp.getString(anEndpoint, 1);

			// A refused connection is kept apart from other failures: it is reported once and
			// clears the registration.
			if (lHttp.Outcome == HttpOutcome.Refused)
			{
				if (!refusedReported)
				{
					onError?.Invoke(string.Format("SDK.Daikin: device [{0}] at {1} is refusing connections ({2}) - WiFi/Wireless LAN HomeKit may be off, or the address is wrong; the SDK will keep trying but cannot fix this", Name, Address, lHttp.Status));
				}

				refusedReported = true;
				registered = false;   // a refused connection means the uuid must be re-registered

				return null;
			}

			if (lHttp.Succeeded)
			{
				refusedReported = false;
			}

			// Any other failed request, or a reply without a name= field, yields null; callers
			// treat null as a failed step.
			return lHttp.Succeeded ? parse(lBody) : null;
		}

		// Registers the device uuid with the unit once per connection; without a uuid nothing
		// needs registering.
		private bool register()
		{
			onConsole?.Invoke("DaikinClassicUnit[" + Name + "].Register");

			if (deviceUuid == string.Empty || registered)
			{
				return true;
			}

			Dictionary<string, string> lRegistration = fetch("common/register_terminal?uuid=" + Uri.EscapeDataString(deviceUuid), false);

			// Only a parsed reply whose outcome equals cOutcomeOk counts as registered. A failure
			// leaves the flag false, so the next poll or write tries again.
			registered = lRegistration != null && field(lRegistration, DaikinUnit.cInfoOutcome, string.Empty) == DaikinUnit.cOutcomeOk;

			return registered;
		}

		internal bool poll()
		{
			onConsole?.Invoke("DaikinClassicUnit[" + Name + "].Poll");

			try
			{
				lock (_lock)
				{
					// poll returns false at the first step that fails, and nothing is published,
					// so the last published state stays as it was.
					if (!register())
					{
						return false;
					}

					if (!identityKnown)
					{
						// Identity (MAC, name, firmware) is read once and cached.
						Dictionary<string, string> lModel = fetch("aircon/get_model_info", false);

						if (lModel == null || field(lModel, DaikinUnit.cInfoOutcome, string.Empty) != DaikinUnit.cOutcomeOk)
						{
							return false;
						}

						string lMac = field(lModel, "mac", string.Empty).Replace(":", string.Empty).ToUpperInvariant();

						if (lMac != string.Empty)
						{
							MAC = lMac;
						}

						string lName = field(lModel, "ssid", string.Empty).Trim();

						if (lName != string.Empty)
						{
							Name = lName;
						}

						FirmwareVersion = field(lModel, "ver", string.Empty).Replace('_', '.');

						identityKnown = true;
					}

					Dictionary<string, string> lInfo = fetch("aircon/get_control_info", false);

					// A reply without drynm is rejected, since the mode is read from that field
					// and write relies on it too.
					if (lInfo == null || field(lInfo, DaikinUnit.cInfoOutcome, string.Empty) != DaikinUnit.cOutcomeOk || !lInfo.ContainsKey("drynm"))
					{
						return false;
					}

					// A null range reply is accepted, because apply reads it through field, which
					// returns the default for a null dictionary.
					Dictionary<string, string> lControl = fetch("aircon/get_control_range", true);

					// Stored before apply, so writeSmart sees the same reading that was published.
					lastInfo = lInfo;
					apply(lInfo, lControl);

					return true;
				}
			}
			catch (Exception lEx)
			{
				onException?.Invoke("DaikinClassicUnit[" + Name + "].Poll", lEx);
			}

			return false;
		}

		// ------------------------------------------------------------------ values <-> keywords

		internal static string modeFromCode(string aValue)
		{
			switch (aValue)
			{
				// Codes "0", "1" and "7" all read as auto, but codeFromMode writes auto back as
				// "0" only. Unknown codes give null.
				case "0":
				case "1":
				case "7":
					return DaikinUnit.cModeAuto;
				case "2":
					return DaikinUnit.cModeDry;
				case "3":
					return DaikinUnit.cModeCool;
				case "4":
					return DaikinUnit.cModeHeat;
				case "6":
					return DaikinUnit.cModeFan;
			}

			return null;
		}

		internal static string codeFromMode(string aMode)
		{
			switch (aMode)
			{
				case DaikinUnit.cModeAuto:
					return "0";
				case DaikinUnit.cModeDry:
					return "2";
				case DaikinUnit.cModeCool:
					return "3";
				case DaikinUnit.cModeHeat:
					return "4";
				case DaikinUnit.cModeFan:
					return "6";
			}

			return null;
		}

		internal static string fanFromCode(string aValue)
		{
			switch (aValue)
			{
				case "A":
					return DaikinUnit.cFanAuto;
				case "B":
					return "automatic";
			}

			// Numeric fan codes 3 to 7 map to fan levels 1 to 5. Example: "5" becomes fanName(3),
			// and any other number gives null.
			if (int.TryParse(aValue, out int lLevel) && lLevel >= 3 && lLevel <= 7)
			{
				return DaikinUnit.fanName(lLevel - 2);
			}

			return null;
		}

		internal static string codeFromFan(string aFan)
		{
			if (aFan == DaikinUnit.cFanAuto)
			{
				return "A";
			}

			if (aFan == "automatic")
			{
				return "B";
			}

			int lLevel = DaikinUnit.fanLevel(aFan);

			// This is the reverse of fanFromCode: level 3 becomes "5", and an unknown fan name,
			// which gives level 0 or less, yields null.
			return lLevel > 0 ? (lLevel + 2).ToString() : null;
		}

		// The swing value the unit reports: independent "s_ud"/"s_lr" axes win when present,
		// else the single "mNavi" mode.
		private static string swingFromInfo(Dictionary<string, string> anInfo)
		{
			if (anInfo.ContainsKey("s_ud") || anInfo.ContainsKey("s_lr"))
			{
				bool lVertical = field(anInfo, "s_ud", string.Empty) == "1";
				bool lHorizontal = field(anInfo, "s_lr", string.Empty) == "1";

				if (lVertical && lHorizontal) return DaikinUnit.cBoth;
				if (lVertical) return DaikinUnit.cVertical;
				if (lHorizontal) return DaikinUnit.cHorizontal;

				return DaikinUnit.cSwingOff;
			}

			switch (field(anInfo, "mNavi", string.Empty))
			{
				case "0":
					return DaikinUnit.cSwingOff;
				case "2":
					return DaikinUnit.cHorizontal;
				case "3":
					return DaikinUnit.cBoth;
				case "1":
					return DaikinUnit.cVertical;
			}

			return null;
		}

		private static string smartFromFlags(string aSmtMode)
		{
			// Flags are separated by '/', and "2" wins whenever it is present. Example: "0/2"
			// yields Powerful, and an absent value yields Normal.
			string[] lFlags = (aSmtMode ?? string.Empty).Split('/');

			return lFlags.Contains("2") ? DaikinUnit.cPowerful : lFlags.Contains(ax.os(-1203928102)) ? DaikinUnit.cEcono : DaikinUnit.cNormal;
		}

		private void apply(Dictionary<string, string> anInfo, Dictionary<string, string> aControl)
		{
			onConsole?.Invoke("DaikinClassicUnit[" + Name + "].Apply");

			// Modes are always offered, but fan, swing and smart lists are only set up when the
			// unit's reply carries their fields.
			establishModes(DaikinUnit.cModes);

			if (anInfo.ContainsKey("f_rate"))
			{
				establishFans(DaikinUnit.cFans);
			}

			if (anInfo.ContainsKey("mNavi") || anInfo.ContainsKey("s_ud"))
			{
				establishSwings(DaikinUnit.cSwings);
			}

			if (anInfo.ContainsKey("smtMode"))
			{
				establishSmart(true, true);
			}

			string lMode = modeFromCode(field(anInfo, "drynm", string.Empty));

			// Only a positive reading counts for this sensor.
			double? lReading = DaikinUnit.number(field(aControl, ax.os(-1203928244), string.Empty));

			// Fan and smart are passed as null when the unit does not report them. The lifted
			// comparison turns a missing or non-positive reading into null.
			show(field(anInfo, "pow", string.Empty) == "1",
					lMode,
					DaikinUnit.number(field(anInfo, "stemp", string.Empty)),
					anInfo.ContainsKey("f_rate") ? fanFromCode(field(anInfo, "f_rate", string.Empty)) : null,
					swingFromInfo(anInfo),
					anInfo.ContainsKey("smtMode") ? smartFromFlags(field(anInfo, "smtMode", string.Empty)) : null,
					DaikinUnit.number(field(aControl, "shum", string.Empty)),
					lReading > 0 ? lReading : null,
					DaikinUnit.number(field(aControl, "en_hhumi", string.Empty)));
		}

		// ------------------------------------------------------------------ writes

		// The whole read-modify-write sequence runs as one transaction under the lock.
		protected override bool write(DaikinChange change)
		{
			onConsole?.Invoke(string.Format("SDK.Daikin: writing [{0}]: {1}", Name, change));

			lock (_lock)
			{
				if (!register())
				{
					return false;
				}

				// A smart-mode change is sent on its own, so any other settings in the same change
				// are not written.
				if (change.smart != null)
				{
					return writeSmart(change.smart);
				}

				Dictionary<string, string> lControl = fetch("aircon/get_control_info", false);

				if (lControl == null || field(lControl, DaikinUnit.cInfoOutcome, string.Empty) != DaikinUnit.cOutcomeOk || !lControl.ContainsKey("drynm"))
				{
					return false;
				}

				string lMode = field(lControl, "drynm", string.Empty);
				string lPower = field(lControl, "pow", string.Empty);

				// A null power request keeps the unit's current pow value.
				if (change.power == false)
				{
					lPower = "0";
				}

				if (change.power == true)
				{
					lPower = "1";
				}

				string lTarget = field(lControl, "stemp", string.Empty);
				string lHumidity = field(lControl, ax.os(-1203928316), string.Empty);
				string lFan = field(lControl, "f_rate", string.Empty);

				if (change.mode != null)
				{
					string lNewCode = codeFromMode(change.mode);

					if (lNewCode == null)
					{
						return false;
					}

					// Per-mode memory is only used when the mode actually changes. Example:
					// switching to cool uses code "3", takes the target from "dt3" and the fan
					// from "frate_3", and falls back to the current values when those fields are
					// missing. For auto ("0"), two more fields are tried before the current
					// target.
					if (modeFromCode(lMode) != change.mode)
					{
						// The unit remembers the most recent target/humidity/fan per mode;
						// prefer those over the current global fields.
						lMode = lNewCode;
						lTarget = field(lControl, "dt" + lMode, lMode == "0" ? field(lControl, ax.os(-1203928304), field(lControl, ax.os(-1203928858), lTarget)) : lTarget);
						lHumidity = field(lControl, ax.os(-1203928836) + lMode, lHumidity);
						lFan = field(lControl, "frate_" + lMode, lFan);
					}
				}

				// Auto, cool and heat need a numeric setpoint, so an empty or unparsable one is
				// replaced with the formatted auto.value.
				if (lMode == "0" || lMode == "3" || lMode == "4")
				{
					if (DaikinUnit.number(lTarget) == null)
					{
						lTarget = DaikinUnit.format(auto.value);
					}
				}

				// Every mode except dry ("2") gets a numeric humidity, with "0" as the default.
				if (lMode != "2")
				{
					if (DaikinUnit.number(lHumidity) == null)
					{
						lHumidity = "0";
					}
				}

				if (change.target != null)
				{
					// Step-1 units take whole degrees only.
					lTarget = auto.step >= 1.0 ? DaikinUnit.format(Math.Round(change.target.Value)) : DaikinUnit.format(change.target.Value);
				}

				if (change.fan != null)
				{
					string lNewFan = codeFromFan(change.fan);

					if (lNewFan == null)
					{
						return false;
					}

					lFan = lNewFan;
				}

				// The order matters: the retry below overwrites index 2, which is the stemp entry.
				var lFields = new List<string>
				{
					"pow=" + lPower,
					"mode=" + lMode,
					"stemp=" + lTarget,
					ax.os(-1203928923) + lHumidity,
				};

				// The fan field is only sent to units that reported f_rate.
				if (lControl.ContainsKey("f_rate"))
				{
					lFields.Add("frate_stph=" + lFan);
				}

				// The swing falls back from the requested value to the unit's current swing, then
				// to Off.
				string lSwing = change.swing ?? swingFromInfo(lControl) ?? DaikinUnit.cSwingOff;

				if (lControl.ContainsKey("s_ud") || lControl.ContainsKey("s_lr"))
				{
					lFields.Add("s_ud=" + (lSwing == DaikinUnit.cVertical || lSwing == DaikinUnit.cBoth ? "1" : "0"));
					lFields.Add("s_lr=" + (lSwing == DaikinUnit.cHorizontal || lSwing == DaikinUnit.cBoth ? "1" : "0"));
				}
				else if (lControl.ContainsKey("mNavi"))
				{
					// The mNavi code sent is the swing's position in cSwings, so that array's
					// order sets the code.
					lFields.Add("mNavi=" + Array.IndexOf(DaikinUnit.cSwings, lSwing));
				}

				string lVerdict = send(lFields);

				if (lVerdict == DaikinUnit.cOutcomeOk)
				{
					return true;
				}

				// Retries once only when the unit reports a step mismatch, the stored step is
				// finer than one degree, and the target has a fraction. Example: with step 0.5, a
				// target of 22.5 gets the step set to 1.0 and is resent as 23, because halves
				// round away from zero here.
				if (lVerdict == DaikinUnit.cOutcomeStepMismatch && auto.step < 1.0 && change.target != null && Math.Abs(change.target.Value % 1.0) > 0.01)
				{
					// The stored step was wrong: switch to whole degrees, round, and retry once.
					setRange(auto.min, auto.max, 1.0);

					string lRounded = DaikinUnit.format(Math.Round(change.target.Value, MidpointRounding.AwayFromZero));

					lFields[2] = "stemp=" + lRounded;
					lVerdict = send(lFields);

					if (lVerdict == DaikinUnit.cOutcomeOk)
					{
						return true;
					}
				}

				// A null verdict means no client, a failed request or an unparsable reply. Only an
				// actual refusal from the unit reaches onError.
				if (lVerdict != null)
				{
					onError?.Invoke(Name + " refused a write: " + lVerdict + " for fields = " + string.Join("&", lFields) + ".  If the unit is far out of step with the PC (a band of \"0\" echoes, a refused write, or a power button that does nothing) open the Daikin cloud app for this unit once - that round trip pulls the unit back in step - then try again here.");
				}

				return false;
			}
		}

		private string send(List<string> aParameters)
		{
			onConsole?.Invoke("DaikinClassicUnit[" + Name + "].Send:" + string.Join("&", aParameters));

			SOLNOTECHttp lHttp = http;

			if (lHttp == null)
			{
				return null;
			}

			// Parameters are joined as given, so callers must pass values that are already valid
			// in a query string.
			string lBody = lHttp.getString("aircon/set_control_info?" + string.Join("&", aParameters), 1);

			if (!lHttp.Succeeded)
			{
				return null;
			}

			Dictionary<string, string> lReply = parse(lBody);

			// Returns the reply's outcome string, which callers compare with cOutcomeOk, or null
			// when there is no usable reply.
			return lReply == null ? null : field(lReply, DaikinUnit.cInfoOutcome, string.Empty);
		}

		// Switches the smart mode: Powerful or Econo turns its own flag on; Normal turns off
		// whichever flag the last reading showed as on.
		private bool writeSmart(string aSmart)
		{
			onConsole?.Invoke("DaikinClassicUnit[" + Name + "].WriteSmart:" + aSmart);

			var lFlags = new List<string>();
			string lRecommend = "1";
			string lVerdict;

			if (aSmart == DaikinUnit.cPowerful)
			{
				lFlags.Add("2");
			}
			else if (aSmart == DaikinUnit.cEcono)
			{
				lFlags.Add("1");
			}
			else
			{
				// Normal sends the disabling value for each flag that smartFromFlags reads as on in
				// lastInfo. If none is on, no request is sent and the method returns true.
				lRecommend = "0";
				string lCurrent = smartFromFlags(field(lastInfo, "smtMode", string.Empty));

				if (lCurrent == DaikinUnit.cPowerful)
				{
					lFlags.Add("2");
				}

				if (lCurrent == DaikinUnit.cEcono)
				{
					lFlags.Add("1");
				}
			}

			bool lOutcome = true;

			// Every flag is attempted even after one fails, and a single failure makes the whole
			// result false.
			foreach (string lFlag in lFlags)
			{
				Dictionary<string, string> lReply = fetch("aircon/set_special_mode?name_od=auto" + lFlag + ax.os(-1203928669) + lRecommend, false);
				lVerdict = lReply == null ? null : field(lReply, DaikinUnit.cInfoOutcome, string.Empty);

				if (lVerdict != DaikinUnit.cOutcomeOk)
				{
					lOutcome = false;

					if (lVerdict != null)
					{
						onError?.Invoke(Name + " refused a smart-mode write: " + aSmart + ax.os(-1203928682) + lVerdict + "  If the unit is far out of step with the PC (a write refused, or a button that does nothing) open the Daikin cloud app for this unit once - that round trip pulls the unit back in step - then try again here.");
					}
				}
			}

			return lOutcome;
		}
	}
}
