/*
 * Keeps a fixed table of North American zones plus GMT and UTC, keyed by code, and converts
 * millisecond timestamps between UTC and local time. The static constructor fills the table once,
 * gives zones with daylight saving one of two shared Dst rules, then makes Eastern the current
 * zone. GetLocalizedTime and GetUtcTime apply the zone's base offset, and also the rule's
 * adjustment when IsDst puts the timestamp inside that year's window. IsDst builds the window by
 * turning each rule's month and nth-Sunday description into timestamps through
 * GetTimestampFromDstDate and GetTimestampOfNthSunday.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using EvsaLio.Datatier.Maindefs;
using static EvsaLio.Datatier.Utils;

namespace EvsaLio.Datatier {
	public static class Timezones {

		/// <summary>
		/// Calendar month numbers, 1-based to match the month argument of the DateTime constructor.
		/// </summary>
		public static class Months{
			public const int January = 1;
			public const int February = 2;
			public const int March = 3;
			public const int April = 4;
			public const int May = 5;
			public const int June = 6;
			public const int July = 7;
			public const int August = 8;
			public const int September = 9;
			public const int October = 10;
			public const int November = 11;
			public const int December = 12;
		}

		/// <summary>
		/// Keys of the zone table; most zones come in pairs, the plain code with a Dst rule and the
		/// _NO code with the same offset and none.
		/// </summary>
		public static class TimezoneCode {
			public const string Unknown = "";
			public const string Akt = "AKT";
			public const string AktNo = "AKT_NO";
			public const string At = "AT";
			public const string AtNo = "AT_NO";
			public const string Ct = "CT";
			public const string CtNo = "CT_NO";
			public const string Et = "ET";
			public const string EtNo = "ET_NO";
			public const string Gmt = "GMT";
			public const string GmtNo = "GMT_NO";
			public const string Mt = "MT";
			public const string MtNo = "MT_NO";
			public const string Nt = "NT";
			public const string NtNo = "NT_NO";
			public const string Pt = "PT";
			public const string PtNo = "PT_NO";
			public const string Utc = "UTC";
		}

		/// <summary>
		/// Which Sunday a DstDate means: positive values count from the 1st, Last counts back from
		/// the month's final day, None means the fixed Day is used.
		/// </summary>
		public static class DstSunday {
			public const int None = 0;
			public const int First = 1;
			public const int Second = 2;
			public const int Last = -1;
		}

		/// <summary>
		/// A yearly DST window and the amount added to the base offset inside it; each instance is
		/// shared by reference, so editing one changes every zone using it.
		/// </summary>
		public class Dst {
			public DstDate StartDstDate;
			public DstDate EndDstDate;
			public long AdjustmentMilliseconds;
		}

		/// <summary>
		/// A point in the year, either a fixed day (FromDay leaves DstSunday at None) or the nth
		/// Sunday of a month (FromSunday leaves Day at 0).
		/// </summary>
		public class DstDate {
			public int Month;
			public int Day;
			public int Hour;
			public int Minute;
			public int DstSunday;

			public static DstDate FromDay(int month, int day, int hour, int minute) {
				return new DstDate {
					Month = month,
					Day = day,
					Hour = hour,
					Minute = minute
				};
			}

			public static DstDate FromSunday(int month, int hour, int minute, int dstSunday) {
				return new DstDate {
					Month = month,
					Hour = hour,
					Minute = minute,
					DstSunday = dstSunday
				};
			}
		}

		public class Timezone {
			public string Code = "";
			public string Name = "";
			public Dst Dst;
			public long UtcOffsetMilliseconds;
			public Timezone(string code, string name) {
				Code = code;
				Name = name;
			}

			/// <summary>
			/// Adds the base offset and, inside the window, the adjustment: for Eastern in summer,
			/// hour -5 plus one hour. The Dst null check must come first, because IsDst reads the
			/// registered zone's rule without checking it.
			/// </summary>
			public long GetLocalizedTime(long timestamp) {
				return timestamp + UtcOffsetMilliseconds + (Dst != null && IsDst(Code, timestamp) ? Dst.AdjustmentMilliseconds : 0L);
			}

			/// <summary>
			/// Reverses GetLocalizedTime by subtracting the same amounts, with the DST test run on
			/// the timestamp passed in.
			/// </summary>
			public long GetUtcTime(long timestamp) {
				return timestamp - UtcOffsetMilliseconds - (Dst != null && IsDst(Code, timestamp) ? Dst.AdjustmentMilliseconds : 0L);
			}
		}

		/// <summary>
		/// Only SetCurrentTimezoneCode writes this, and only with a registered code, so after the
		/// static constructor it always names a table entry.
		/// </summary>
		private static string _currentTimezoneCode = null;
		private static Dictionary<string, Timezone> _timezones = new Dictionary<string, Timezone>();

		/// <summary>
		/// Field initializers run before this body, so _timezones already exists when the entries
		/// are added.
		/// </summary>
		static Timezones() {
			// Second Sunday of March to first Sunday of November, both at hour 2, one hour ahead.
			Dst starToAprilLastDate = new Dst {
				StartDstDate = DstDate.FromSunday(Months.March, 2, 0, DstSunday.Second),
				EndDstDate = DstDate.FromSunday(Months.November, 2, 0, DstSunday.First),
				AdjustmentMilliseconds = TimePartsToMilliseconds(hour: 1L)
			};
			// Last Sunday of March to last Sunday of October at hour 2; only GMT uses it.
			Dst fromInfinityToLastDate = new Dst {
				StartDstDate = DstDate.FromSunday(Months.March, 2, 0, DstSunday.Last),
				EndDstDate = DstDate.FromSunday(Months.October, 2, 0, DstSunday.Last),
				AdjustmentMilliseconds = TimePartsToMilliseconds(hour: 1L)
			};
			_timezones[TimezoneCode.Akt] = new Timezone(TimezoneCode.Akt, "Alaskan");
			_timezones[TimezoneCode.Akt].UtcOffsetMilliseconds = TimePartsToMilliseconds(hour: -9L);
			_timezones[TimezoneCode.Akt].Dst = starToAprilLastDate;
			_timezones[TimezoneCode.AktNo] = new Timezone(TimezoneCode.AktNo, "Alaskan (No DST)");
			_timezones[TimezoneCode.AktNo].UtcOffsetMilliseconds = TimePartsToMilliseconds(hour: -9L);
			_timezones[TimezoneCode.At] = new Timezone(TimezoneCode.At, "Atlantic");
			_timezones[TimezoneCode.At].UtcOffsetMilliseconds = TimePartsToMilliseconds(hour: -4L);
			_timezones[TimezoneCode.At].Dst = starToAprilLastDate;
			_timezones[TimezoneCode.AtNo] = new Timezone(TimezoneCode.AtNo, "Atlantic  (No DST)");
			_timezones[TimezoneCode.AtNo].UtcOffsetMilliseconds = TimePartsToMilliseconds(hour: -4L);
			_timezones[TimezoneCode.Ct] = new Timezone(TimezoneCode.Ct, "Central");
			_timezones[TimezoneCode.Ct].UtcOffsetMilliseconds = TimePartsToMilliseconds(hour: -6L);
			_timezones[TimezoneCode.Ct].Dst = starToAprilLastDate;
			_timezones[TimezoneCode.CtNo] = new Timezone(TimezoneCode.CtNo, "Central  (No DST)");
			_timezones[TimezoneCode.CtNo].UtcOffsetMilliseconds = TimePartsToMilliseconds(hour: -6L);
			_timezones[TimezoneCode.Et] = new Timezone(TimezoneCode.Et, "Eastern");
			_timezones[TimezoneCode.Et].UtcOffsetMilliseconds = TimePartsToMilliseconds(hour: -5L);
			_timezones[TimezoneCode.Et].Dst = starToAprilLastDate;
			_timezones[TimezoneCode.EtNo] = new Timezone(TimezoneCode.EtNo, "Eastern (No DST)");
			_timezones[TimezoneCode.EtNo].UtcOffsetMilliseconds = TimePartsToMilliseconds(hour: -5L);
			_timezones[TimezoneCode.Gmt] = new Timezone(TimezoneCode.Gmt, "Greenwich Mean Time");
			_timezones[TimezoneCode.Gmt].UtcOffsetMilliseconds = 0L;
			_timezones[TimezoneCode.Gmt].Dst = fromInfinityToLastDate;
			_timezones[TimezoneCode.Mt] = new Timezone(TimezoneCode.Mt, "Mountain");
			_timezones[TimezoneCode.Mt].UtcOffsetMilliseconds = TimePartsToMilliseconds(hour: -7L);
			_timezones[TimezoneCode.Mt].Dst = starToAprilLastDate;
			_timezones[TimezoneCode.MtNo] = new Timezone(TimezoneCode.MtNo, "Mountain (No DST)");
			_timezones[TimezoneCode.MtNo].UtcOffsetMilliseconds = TimePartsToMilliseconds(hour: -7L);
			_timezones[TimezoneCode.Nt] = new Timezone(TimezoneCode.Nt, "Newfoundland");
			_timezones[TimezoneCode.Nt].UtcOffsetMilliseconds = TimePartsToMilliseconds(hour: -3L, minute: -30L);
			_timezones[TimezoneCode.Nt].Dst = starToAprilLastDate;
			_timezones[TimezoneCode.NtNo] = new Timezone(TimezoneCode.NtNo, "Newfoundland (No DST)");
			_timezones[TimezoneCode.NtNo].UtcOffsetMilliseconds = TimePartsToMilliseconds(hour: -3L, minute: -30L);
			_timezones[TimezoneCode.Pt] = new Timezone(TimezoneCode.Pt, "Pacific");
			_timezones[TimezoneCode.Pt].UtcOffsetMilliseconds = TimePartsToMilliseconds(hour: -8L);
			_timezones[TimezoneCode.Pt].Dst = starToAprilLastDate;
			_timezones[TimezoneCode.PtNo] = new Timezone(TimezoneCode.PtNo, "Pacific (No DST)");
			_timezones[TimezoneCode.PtNo].UtcOffsetMilliseconds = TimePartsToMilliseconds(hour: -8L);
			_timezones[TimezoneCode.Utc] = new Timezone(TimezoneCode.Utc, "UTC");
			_timezones[TimezoneCode.Utc].UtcOffsetMilliseconds = 0L;

			// Must stay after the table is filled, because the setter rejects codes that are not
			// yet in _timezones.
			SetCurrentTimezoneCode(TimezoneCode.Et);
		}

		public static Timezone GetCurrentTimezone() {
			return GetTimezone(_currentTimezoneCode);
		}
		
		/// <summary>
		/// The fixed-day form builds the date directly; the Sunday form finds that Sunday's
		/// midnight and adds Hour whole hours.
		/// </summary>
		private static long GetTimestampFromDstDate(int year, DstDate dstDate) {
			if (dstDate.DstSunday == DstSunday.None) {
				return DateTimeToTimestamp(new DateTime(year, dstDate.Month, dstDate.Day, dstDate.Hour, dstDate.Minute, 0));
			} else {
				return GetTimestampOfNthSunday(DateTimeToTimestamp(new DateTime(year, dstDate.Month, 1)), dstDate.DstSunday) + (MillisecondsInHour * dstDate.Hour);
			}
		}

		/// <summary>
		/// Scans the month of timestamp day by day, forward for positive which and backward for
		/// negative which, counting Sundays until the count reaches |which|. If the 1st is a
		/// Sunday, which 2 stops on day 8. If the count is never reached, or which is 0, it returns
		/// Constants.nullTimestamp.
		/// </summary>
		private static long GetTimestampOfNthSunday(long timestamp, int which) {
			DateTime dt = TimestampToDateTime(timestamp);
			int year = dt.Year;
			int month = dt.Month;
			int days = DateTime.DaysInMonth(year, month);

			Func<long> fromEnd = () => {
				int count = 0;
				for (int day = days; day > 0; day--) {
					DateTime date = new DateTime(year, month, day);
					if (date.DayOfWeek == DayOfWeek.Sunday) {
						count++;
					}
					// This is checked on every day, but count only changes on Sundays, so a match
					// always lands on a Sunday.
					if (count == Math.Abs(which)) {
						return DateTimeToTimestamp(date);
					}
				}
				return Constants.nullTimestamp;
			};

			Func<long> fromStart = () => {
				int count = 0;
				for (int day = 1; day <= days; day++) {
					DateTime date = new DateTime(year, month, day);
					if (date.DayOfWeek == DayOfWeek.Sunday) {
						count++;
					}
					if (count == Math.Abs(which)) {
						return DateTimeToTimestamp(date);
					}
				}
				return Constants.nullTimestamp;
			};

			if (which > 0) {
				return fromStart();
			} else if (which < 0) {
				return fromEnd();
			} else {
				return Constants.nullTimestamp;
			}
		}

		/// <summary>
		/// Null and unknown codes never throw; they log a warning and get the GMT entry.
		/// </summary>
		public static Timezone GetTimezone(string timezoneCode) {
			if (timezoneCode == null || !_timezones.ContainsKey(timezoneCode)) {
				Log(LogLevel.Warning, "Invalid timezone passed to timezones.getTimezone, returning GMT timezone");
				return _timezones[TimezoneCode.Gmt];
			}
			return _timezones[timezoneCode];
		}

		/// <summary>
		/// Returns a new list ordered from AKT at hour -9 up to GMT and UTC at 0. List.Sort is
		/// unstable, so equal offsets such as ET and ET_NO have no fixed order.
		/// </summary>
		public static List<Timezone> GetTimezones() {
			List<Timezone> all = _timezones.Values.ToList();
			all.Sort((a, b) => a.UtcOffsetMilliseconds.CompareTo(b.UtcOffsetMilliseconds));
			return all;
		}

		/// <summary>
		/// Unknown codes are tested against GMT's rule. The window is rebuilt for the timestamp's
		/// own year, with both ends inclusive; one range is enough because every rule starts and
		/// ends in the same year. Its ends are the zone's local clock times, standard at the start
		/// and daylight at the end, turned into UTC. The resolved zone must have a Dst rule.
		/// </summary>
		public static bool IsDst(string timezoneCode, long timestamp) {
			Timezone timezone = GetTimezone(timezoneCode);
			//"Is this timestamp's year inside the timezone's DST period?" - this is all relative to the timezone passed in, via timezoneCode
			DateTime date = TimestampToDateTime(timestamp);
			int year = date.Year;
			long startDstTimestamp = GetTimestampFromDstDate(year, timezone.Dst.StartDstDate) - timezone.UtcOffsetMilliseconds;
			long endDstTimestamp = GetTimestampFromDstDate(year, timezone.Dst.EndDstDate) - timezone.UtcOffsetMilliseconds - timezone.Dst.AdjustmentMilliseconds;
			return startDstTimestamp <= timestamp && timestamp <= endDstTimestamp;
		}

		/// <summary>
		/// An invalid code is logged and ignored, so the previous current zone stays in place.
		/// </summary>
		public static void SetCurrentTimezoneCode(string timezoneCode) {
			if (timezoneCode == null || !_timezones.ContainsKey(timezoneCode)) {
				Log(LogLevel.Warning, "Invalid timezone passed to timezones.setCurrentTimezoneCode");
			} else {
				_currentTimezoneCode = timezoneCode;
			}
		}

	} //Timezones

}
