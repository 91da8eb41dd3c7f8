/*
 * Registers the global os module for scripts: date and time conversion, CPU time, environment
 * lookup, file removal and renaming, command execution, exit and culture selection. The current
 * time, CPU time, environment, files, shell, exit and process culture come from script.Host, while
 * local-time conversion uses the system time zone directly. Dates flow two ways: os.time turns a
 * table of fields into Unix seconds through GetDateField, and os.date turns Unix seconds into a
 * table through PushDateTable or into text through FormatDate. File and shell failures come back
 * as nil plus a message instead of an error, with PushFileError building the file ones.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Text;
using YScript.Locales;
using YScript.Modules;

namespace YScript.Libraries
{
    // Operating system library

    [Module("os", IsGlobal = true)]
    public class OSLibrary : BaseScriptModule
    {
        /* get field from the table at tableIdx
         */
        static long GetDateField(IScript script, int tableIdx, string field, long? defaultValue = null)
        {
            // Pushes the field's value; each path pops it again, so the stack height on return
            // matches the height on entry.
            script.GetField(tableIdx, field);
            if(script.IsNoneOrNil(-1))
            {
                script.Pop(1);
                // A field without a default (year, month, day) is required, so its absence raises
                // an error naming the field.
                if(defaultValue == null) 
                    ScriptAuxiliary.Error(script, SR.Err_DateFieldMissing, field);
                return defaultValue.Value;
            }

            // A present field must be an integer, checked at the top of the stack before it is
            // popped.
            long res = ScriptAuxiliary.CheckInteger(script, -1);
            script.Pop(1);
            return res;
        }

        static void PushDateTable(IScript script, DateTimeOffset dt, bool utc)
        {
            //push field of date from provided tm date
            script.PushNewTable();
            // Absolute index of the new table, so SetField keeps addressing it while each value is
            // pushed above it.
            int n = script.Top();

            script.PushInt(dt.Year);
            script.SetField(n, "year");

            script.PushInt(dt.Month);
            script.SetField(n, "month");

            script.PushInt(dt.Day);
            script.SetField(n, "day");

            script.PushInt(dt.Hour);
            script.SetField(n, "hour");

            script.PushInt(dt.Minute);
            script.SetField(n, "min");

            script.PushInt(dt.Second);
            script.SetField(n, "sec");

            // DayOfWeek counts Sunday as 0, so adding one gives Sunday 1 through Saturday 7.
            script.PushInt((int)dt.DayOfWeek + 1);
            script.SetField(n, "wday");

            script.PushInt(dt.DayOfYear);
            script.SetField(n, "yday");

            // A UTC table reports isdst false; otherwise the local zone's daylight-saving rule is
            // tested at this instant.
            script.PushBool(!utc && TimeZoneInfo.Local.IsDaylightSavingTime(dt));
            script.SetField(n, "isdst");
        }

        static string FormatDate(IScript script, string format, DateTimeOffset dt)
        {
            //try to parse in C#
            //format codes taken from https://learn.microsoft.com/en-us/dotnet/api/system.datetime.tostring
            //lua reference implementation taken from https://www.lua.org/source/5.4/lstrlib.c.html#str_format, at https://www.lua.org/source/5.4/loslib.c.html#os_date

            var sb = new StringBuilder();
            // Scans left to right: plain characters are copied, and each % consumes the following
            // character as a conversion code.
            for (int i = 0; i < format.Length; i++)
            {
                var c = format[i];
                if (c != '%')
                {
                    sb.Append(c);
                    continue;
                }
                i++;
                // A lone % at the end of the format is dropped without output.
                if (i >= format.Length)
                {
                    break;
                }
                switch (format[i])
                {
                    case 'a': //The abbreviated name of the day of the week.
                        sb.Append(dt.ToString("ddd", CultureInfo.InvariantCulture));
                        break;
                    case 'A': //The full name of the day of the week.
                        sb.Append(dt.ToString("dddd", CultureInfo.InvariantCulture));
                        break;
                    // %h is an alias of %b.
                    case 'h':
                    case 'b': //The abbreviated name of the month.
                        sb.Append(dt.ToString("MMM", CultureInfo.InvariantCulture));
                        break;
                    case 'B': //The full name of the month.
                        sb.Append(dt.ToString("MMMM", CultureInfo.InvariantCulture));
                        break;
                    case 'c': // local date and time representation
                        // Fixed invariant pattern of abbreviated weekday and month, unpadded day,
                        // 24-hour time and four-digit year, independent of the script culture.
                        sb.Append(dt.ToString("ddd MMM d HH:mm:ss yyyy", CultureInfo.InvariantCulture));
                        break;
                    case 'd': // day of the month (01-31)
                        sb.Append(dt.Day.ToString("D2", CultureInfo.InvariantCulture));
                        break;
                    case 'H': // hour in 24h format (00-23)
                        sb.Append(dt.Hour.ToString("D2", CultureInfo.InvariantCulture));
                        break;
                    case 'I': // hour in 12h format (01-12)
                        // Shifts hours so midnight and noon print as 12: hour 0 gives (11 % 12) +
                        // 1 = 12, hour 13 gives 2, hour 12 gives 12.
                        sb.Append((((dt.Hour + 11) % 12) + 1).ToString("D2", CultureInfo.InvariantCulture));
                        break;
                    case 'j': // day of the year (001-366)
                        sb.Append(dt.DayOfYear.ToString("D3", CultureInfo.InvariantCulture));
                        break;
                    case 'm': // month (01-12)
                        sb.Append(dt.Month.ToString("D2", CultureInfo.InvariantCulture));
                        break;
                    case 'M': // minute (00-59)
                        sb.Append(dt.Minute.ToString("D2", CultureInfo.InvariantCulture));
                        break;
                    case 'n':
                        sb.Append('\n');
                        break;
                    case 'p': // AM or PM designation
                        sb.Append(dt.Hour < 12 ? "AM" : "PM");
                        break;
                    case 'S': // second (00-61)
                        sb.Append(dt.Second.ToString("D2", CultureInfo.InvariantCulture));
                        break;
                    case 't':
                        sb.Append('\t');
                        break;
                    case 'w': // weekday (0[Sunday]-6)
                        // Unlike the wday table field, Sunday is 0 here and no padding is added.
                        sb.Append((int)dt.DayOfWeek);
                        break;
                    case 'x': // date representation
                        // Month, day and two-digit year joined by slashes, whatever the culture.
                        sb.Append(dt.ToString("MM/dd/yy", CultureInfo.InvariantCulture));
                        break;
                    case 'X': // time representation
                        sb.Append(dt.ToString("HH:mm:ss", CultureInfo.InvariantCulture));
                        break;
                    case 'y': // year without century (00-99)
                        // Keeps two digits: a year whose remainder by 100 is 5 prints as "05".
                        sb.Append((dt.Year % 100).ToString("D2", CultureInfo.InvariantCulture));
                        break;
                    case 'Y': // year with century
                        sb.Append(dt.Year.ToString(CultureInfo.InvariantCulture));
                        break;
                    case 'Z': // time zone abbreviation
                        // A zero offset prints UTC; any other offset prints as signed hours and
                        // minutes such as +02:00 rather than a zone abbreviation.
                        sb.Append(dt.Offset == TimeSpan.Zero ? "UTC" : dt.ToString("zzz", CultureInfo.InvariantCulture));
                        break;
                    case '%':
                        sb.Append('%');
                        break;
                    default:
                        // Any other code raises an error naming the unsupported character.
                        ScriptAuxiliary.Error(script, SR.Err_InvalidDateConversion, format[i]);
                        break;
                }
            }
            return sb.ToString();
        }

        /// <summary>
        /// Builds the two-value failure result for file operations: nil, then a message made from
        /// the action name, the file name and the innermost exception's message with trailing
        /// periods trimmed so the format string controls punctuation.
        /// </summary>
        static int PushFileError(IScript script, string actionName, string? filename, Exception e)
        {
            // return fail code
            script.PushNil();
            // return error message
            script.PushStringFormat(SR.Err_FileErrorMessageFormat,
                actionName, filename, e.GetBaseException().Message.TrimEnd('.'));
            return 2;
        }

        [Function("time")]
        public int Time(IScript script)
        {
            // get current time when t == nil
            if (script.IsNoneOrNil(1))
            {
                // Without a table, returns the host's current time as whole Unix seconds.
                script.PushInt(script.Host.Now.ToUnixTimeSeconds());
                return 1;
            }
            ScriptAuxiliary.CheckType(script, 1, ScriptValueType.Table);

            // get date fields
            long year = GetDateField(script, 1, "year");
            long month = GetDateField(script, 1, "month");
            long day = GetDateField(script, 1, "day");
            // hour defaults to 12 while min and sec default to 0; year, month and day have no
            // default.
            long hour = GetDateField(script, 1, "hour", 12);
            long minute = GetDateField(script, 1, "min", 0);
            long second = GetDateField(script, 1, "sec", 0);

            try
            {
                // Fields are cast to int and read as local time; values out of range, such as
                // month 13 or day 31 in a 30-day month, are not normalized but make the
                // constructor throw, which yields nil.
                var dt = new DateTime((int)year, (int)month, (int)day, (int)hour, (int)minute, (int)second, DateTimeKind.Local);
                // The DateTimeOffset takes the local zone's offset for that moment before
                // conversion to Unix seconds.
                script.PushInt(new DateTimeOffset(dt).ToUnixTimeSeconds());
            }
            catch (ArgumentOutOfRangeException)
            {
                script.PushNil(); // date overflow
            }
            return 1;
        }

        [Function("date")]
        public int Date(IScript script)
        {
            // The format defaults to %c and the time to the host's current Unix seconds.
            string s = ScriptAuxiliary.OptionalString(script, 1, "%c");
            long t = script.IsNoneOrNil(2) ? script.Host.Now.ToUnixTimeSeconds() : ScriptAuxiliary.CheckInteger(script, 2);
            bool utc = false;
            // A leading ! selects UTC and is removed before the rest of the format is examined, so
            // "!*t" gives a UTC table.
            if (s.StartsWith("!", StringComparison.Ordinal))
            {
                // UTC?
                utc = true;
                s = s.Substring(1); // skip '!'
            }

            DateTimeOffset dt = DateTimeOffset.FromUnixTimeSeconds(t);
            // Local conversion uses the system time zone.
            dt = utc ? dt.ToUniversalTime() : dt.ToLocalTime();
            // After the optional !, exactly *t returns a table instead of a string.
            if (s == "*t")
            {
                PushDateTable(script, dt, utc);
                return 1;
            }
            script.PushString(FormatDate(script, s, dt));
            return 1;
        }

        [Function("difftime")]
        public int DiffTime(IScript script)
        {
            double t1 = ScriptAuxiliary.CheckNumber(script, 1);
            double t2 = ScriptAuxiliary.CheckNumber(script, 2);
            // Plain float subtraction of the two arguments: difftime(10, 3) gives 7.0.
            script.PushFloat(t1 - t2);
            return 1;
        }

        [Function("clock")]
        public int Clock(IScript script)
        {
            // CPU time used by the process as reported by the host, in seconds as a float, not
            // wall-clock time.
            script.PushFloat(script.Host.ProcessCpuTime.TotalSeconds);
            return 1;
        }

        [Function("getenv")]
        public int GetEnv(IScript script)
        {
            string name = ScriptAuxiliary.CheckString(script, 1);
            // An absent variable comes back as null and is pushed as nil.
            string? s = script.Host.GetEnv(name);
            if (s == null)
                script.PushNil();
            else
                script.PushString(s);
            return 1;
        }

        [Function("tmpname")]
        public int TmpName(IScript script)
        {
            script.PushString(script.Host.GetTempFileName());
            return 1;
        }

        [Function("remove")]
        public int Remove(IScript script)
        {
            string filename = ScriptAuxiliary.CheckString(script, 1);
            try
            {
                // Success pushes true; any exception from the host, not only I/O errors, becomes
                // nil plus a message.
                script.Host.RemoveFile(filename);
                script.PushBool(true);
                return 1;
            }
            catch (Exception e)
            {
                return PushFileError(script, SR.Err_FileRemoveActionName, filename, e);
            }
        }

        [Function("rename")]
        public int Rename(IScript script)
        {
            string fromname = ScriptAuxiliary.CheckString(script, 1);
            string toname = ScriptAuxiliary.CheckString(script, 2);
            try
            {
                script.Host.RenameFile(fromname, toname);
                script.PushBool(true);
                return 1;
            }
            catch (Exception e)
            {
                // The error message names the source file, not the target.
                return PushFileError(script, SR.Err_FileRenameActionName, fromname, e);
            }
        }

        [Function("execute")]
        public int Execute(IScript script)
        {
            // query shell presence
            if (script.IsNoneOrNil(1))
            {
                // With no command, the result only says whether the host offers a shell.
                script.PushBool(script.Host.HasCommandShell);
                return 1;
            }

            string command = ScriptAuxiliary.CheckString(script, 1);
            // call system handle
            if (!script.Host.HasCommandShell)
            {
                // Without a shell, nil and a message are returned and the command is not run.
                script.PushNil();
                script.PushString(SR.Err_CommandExecutionNotSupported);
                return 2;
            }
            else
            {
                int status = script.Host.ExecuteCommand(command);
                // assumes ExitCode is 0 when SUCCESS in POSIX terms
                if (status == 0)
                    script.PushBool(true);
                else
                    script.PushNil();
                // The result is three values: true or nil, the string "exit", and the raw status,
                // so status 2 gives nil, "exit", 2.
                script.PushString("exit");
                script.PushInt(status);
                return 3;
            }
        }

        [Function("exit")]
        public int Exit(IScript script)
        {
            int code;
            // nil maps to 0, true to 0 and false to 1; any other value must be an integer and is
            // cast to int.
            if (script.IsNoneOrNil(1))
                code = 0;
            else if (script.IsBoolean(1))
                code = !script.ToBoolean(1) ? 1 : 0;
            else
                code = (int)ScriptAuxiliary.CheckInteger(script, 1);

            script.Host.Exit(code);
            // Returns no values if Host.Exit comes back to the caller.
            return 0;
        }

        [Function("getculture")]
        public int GetCulture(IScript script)
        {
            // CheckOption returns the position of the chosen option, defaulting to engine, so 0
            // means the script's culture and 1 the host process culture.
            var optid = ScriptAuxiliary.CheckOption(script, 1, "engine", ["engine", "process"]);
            CultureInfo culture = optid == 0 ? script.Culture : script.Host.ProcessCulture;
            // The invariant culture's name is the empty string.
            script.PushString(culture.Name);
            return 1;
        }

        [Function("setculture")]
        public int SetCulture(IScript script)
        {
            var name = ScriptAuxiliary.CheckString(script, 1);
            var optid = ScriptAuxiliary.CheckOption(script, 2, "engine", ["engine", "process"]);
            // when control engine culture, if name is an empty string (""), then the Unicode Consortium's Unicode
            // Common Locale Data Repository (CLDR) root("invariant") culture is used. otherwise use the standard apis.
           
            CultureInfo? culture = CultureInfo.GetCultures(CultureTypes.AllCultures)
                .FirstOrDefault(c => string.Equals(c.Name, name, StringComparison.OrdinalIgnoreCase));
            // Names are matched case-insensitively against all cultures .NET knows, so "EN-us"
            // finds en-US; an unknown name returns nil and a message without changing anything.
            if (culture == null)
            {
                script.PushNil();
                script.PushStringFormat(SR.Err_InvalidCultureName, name);
                return 2;
            }
            // Option 1 is process, which the host must support; otherwise nil and a message come
            // back and no culture changes.
            if (optid == 1)
            {
                if (!script.Host.HasProcessCultureControl)
                {
                    script.PushNil();
                    script.PushString(SR.Err_ProcessCultureControlNotSupported);
                    return 2;
                }
                script.Host.SetProcessCulture(culture);
            }
            else
            {
                // The engine option changes only the culture of this script object.
                script.Culture = culture;
            }
            script.PushBool(true);
            return 1;
        }
        /// <summary>
        /// cultures() -> {{name="en-US", displayname="English (United States)"}, ...}
        /// note: in java/.net platform cultureName is not an invariant unique id used by code.
        /// so it doesn't have a 'compatible' culture name (but LCID will be a int unique id)
        /// </summary>
        [Function("cultures")]
        public int Cultures(IScript script)
        {
            // Sorting by ordinal name gives the same order on every call; the invariant culture,
            // named "", sorts first.
            var cultures = CultureInfo.GetCultures(CultureTypes.AllCultures).OrderBy(c => c.Name, StringComparer.Ordinal).ToList();
            script.PushNewTable();

            int tableIdx = script.Top();
            for (int i = 0; i < cultures.Count; i++)
            {
                // Each entry table sits on top while its name and displayname are set at -2, then
                // RawSetI stores it at 1-based position i + 1 in the outer table.
                script.PushNewTable();
                script.PushString(cultures[i].Name);
                script.SetField(-2, "name");
                script.PushString(cultures[i].DisplayName);
                script.SetField(-2, "displayname");
                script.RawSetI(tableIdx, i + 1);
            }
            // Only the outer list is returned.
            return 1;
        }
    }
}
