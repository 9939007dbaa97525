using System.Text.RegularExpressions;

namespace Liveborn.Debrief
{
	public class Activity
	{
		public ActivityType Type { get; internal set; }
		public int Start { get; internal set; }
		public int Stop { get; internal set; }
		public string Note { get; set; }
		public bool Deleted { get; set; }

		public Activity(ActivityType type, int start, int stop, string note = null, bool deleted = false)
		{
			Type = type;
			Start = start;
			Stop = stop;
			Note = note;
			Deleted = deleted;
		}

		public string ToCsv()
		{
			// Commas must not survive: the parser treats any line containing a comma as the old
			// comma-delimited format; nor semicolons, the field separator. Newlines are escaped so
			// the record stays one line.
			var note = (Note ?? "").Replace(",", ":").Replace(";", ":").Replace("\n", "#newline#");
			note = Regex.Replace(note, @"\p{C}+", string.Empty);
			return string.Format("{0};{1};{2};{3};{4}",
				(int)Type, Start, Stop, note, SerializaBool(Deleted));
		}

		private string SerializaBool(bool value)
		{
			return value ? "1" : "0";
		}

		public Activity(string csv)
		{
			var delimiter = ';';
			// Any comma switches the whole line to comma splitting.
			if (csv.Contains(","))
			{
				//Backwards compatibility
				delimiter = ',';
			}

			var values = csv.Split(delimiter);
			Type = (ActivityType)int.Parse(values[0]);
			Start = int.Parse(values[1]);
			Stop = int.Parse(values[2]);
			Note = values[3].Replace("#newline#", "\n");
			Deleted = DeserializeBool(values[4]);
		}

		private bool DeserializeBool(string value)
		{
			// "True" also reads as true, besides "1"; anything else is false.
			if (value == "1" || value == "True")
				return true;
			return false;
		}
	}
}
