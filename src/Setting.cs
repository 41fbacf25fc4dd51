/*
 * Holds one setting: its metadata, its valid values and range as text, and its current value kept
 * as the string StringValue. Typed properties check Type, then read or write that string. Numbers
 * use a fixed format with '.' and dates a fixed format, so the stored text does not depend on the
 * machine culture. ObjectValue picks the typed accessor that matches the current Type, and
 * GetTypeFromString maps the database type name to SettingTypeEnum. SettingsManager creates
 * instances and fills their values after construction.
 */
using System;
using System.Drawing;
using System.Globalization;
using System.Linq;
using PDT.BL.Common.Classes;

namespace SYNORA
{
    public class Setting : ISetting, IObjectValue
    {
        public SettingSubject Id;
        public SettingSubject GroupedUnderSettingId;
        public string Name;
        public string LocalizationKey;
        public SettingTypeEnum Type { get; set; }
        public string StringValue { get; set; }

        public bool IsDefault()
        {
            // Compares the raw text exactly, ordinal and case-sensitive; when no valid value was
            // flagged as default, DefaultValue is empty, so an empty value also counts as default.
            return StringValue == DefaultValue;
        }

        public double DoubleValue
        {
            get
            {
                // Each typed accessor checks Type first and throws ArgumentException on a
                // mismatch, so callers must use the accessor that matches the setting's type;
                // ObjectValue makes that choice for them.
                if (Type != SettingTypeEnum.Number)
                    throw new ArgumentException(string.Format("This setting has another type ({0}) than treated (SettingTypeEnum.Number)", Type));

                double v;
                // Parsing uses the shared '.' format, not the current culture, and AllowExponent
                // lets "1e3" read as 1000; text that fails to parse, such as "abc" or an empty
                // value, yields 0 instead of an error.
                if (double.TryParse(StringValue, NumberStyles.Number | NumberStyles.AllowExponent, numberFormatProvider, out v))
                    return v;

                return 0;
            }
            set
            {
                if (Type != SettingTypeEnum.Number)
                    throw new ArgumentException(string.Format("This setting has another type ({0}) than treated (SettingTypeEnum.Number)", Type));

                // Writing with the same provider round-trips: setting 2.5 stores "2.5", which the
                // getter reads back as 2.5.
                StringValue = value.ToString(numberFormatProvider);
            }
        }

        /// <summary>
        /// Shared by the number and colour values so writes and reads use the same separator and
        /// minus sign; for example 2.5 is stored as "2.5" and -5 as "-5" on any culture.
        /// </summary>
        private readonly static IFormatProvider numberFormatProvider = new NumberFormatInfo() { NumberDecimalSeparator = "." };

        public int IntValue
        {
            get
            {
                // Reading accepts Number and the database id types, whose values are stored as
                // integer ids, while the setter below accepts Number only.
                if (new[] { SettingTypeEnum.Number, SettingTypeEnum.db_DowntimeType, SettingTypeEnum.db_lossType, SettingTypeEnum.db_DTTForRigg, SettingTypeEnum.db_DTTLossType1 }.Contains(Type) == false)
                    throw new ArgumentException(string.Format("This setting has another type ({0}) than treated (SettingTypeEnum.Number)", Type));

                int v;
                // Unlike the double parse, this one uses the current culture and integer style, so
                // "12" gives 12 but "2.5" fails and gives 0.
                if (int.TryParse(StringValue, out v))
                    return v;

                return 0;
            }
            set
            {
                if (Type != SettingTypeEnum.Number)
                    throw new ArgumentException(string.Format("This setting has another type ({0}) than treated (SettingTypeEnum.Number)", Type));

                StringValue = value.ToString(numberFormatProvider);
            }
        }

        public bool BooleanValue
        {
            get
            {
                if (Type != SettingTypeEnum.Logical)
                    throw new ArgumentException(string.Format("This setting has another type ({0}) than treated (SettingTypeEnum.Logical)", Type));

                // Any casing of "true" counts as true, and every other text, including empty,
                // counts as false; the setter always writes lowercase "true" or "false".
                return StringValue.ToLower() == "true";
            }
            set
            {
                if (Type != SettingTypeEnum.Logical)
                    throw new ArgumentException(string.Format("This setting has another type ({0}) than treated (SettingTypeEnum.Logical)", Type));

                StringValue = value.Equals(true) ? "true" : "false";
            }
        }

        public int OLEColorValue
        {
            get
            {
                if (Type != SettingTypeEnum.Color)
                    throw new ArgumentException(string.Format("This setting has another type ({0}) than treated (SettingTypeEnum.Color)", Type));

                int v;
                // The colour is kept as an OLE colour integer written in decimal; text that does
                // not parse gives 0, which is black.
                if (int.TryParse(StringValue, NumberStyles.Number, numberFormatProvider, out v))
                    return v;

                return 0;
            }
            set
            {
                if (Type != SettingTypeEnum.Color)
                    throw new ArgumentException(string.Format("This setting has another type ({0}) than treated (SettingTypeEnum.Color)", Type));

                StringValue = value.ToString(numberFormatProvider);
            }
        }

        public Color ColorValue
        {
            get
            {
                if (Type != SettingTypeEnum.Color)
                    throw new ArgumentException(string.Format("This setting has another type ({0}) than treated (SettingTypeEnum.Color)", Type));

                // Converts through the OLE integer, which keeps red in the low byte: a stored
                // "255" reads back as red 255, green 0, blue 0.
                return ColorTranslator.FromOle(OLEColorValue);
            }
            set
            {
                if (Type != SettingTypeEnum.Color)
                    throw new ArgumentException(string.Format("This setting has another type ({0}) than treated (SettingTypeEnum.Color)", Type));

                // Writes the OLE integer of the colour, so pure red is stored as "255" and pure
                // blue as "16711680".
                StringValue = ColorTranslator.ToOle(value).ToString(numberFormatProvider);
            }
        }

        private IFormatProvider _GetDateFormatProvider()
        {
            // Built fresh on each call with '/' and ':' separators and the culture-independent
            // default patterns; it is used both to write and to parse, so the stored text does not
            // depend on the machine culture.
            return new DateTimeFormatInfo() { DateSeparator = "/", TimeSeparator = ":" };
        }

        private DateTime _GetDateFromStr(string Val)
        {
            DateTime res = default(DateTime);

            // AssumeLocal treats text without a time zone as local time; text that does not parse
            // yields the current time rather than an error.
            if (DateTime.TryParse(Val, _GetDateFormatProvider(), DateTimeStyles.AssumeLocal, out res))
                return res;

            return DateTime.Now;
        }

        public DateTime DateValue
        {
            get
            {
                if (Type != SettingTypeEnum.DateValue)
                    throw new ArgumentException(string.Format("This setting has another type ({0}) than treated (SettingTypeEnum.DateValue)", Type));
                // Drops the time part, so a stored value that includes a time still returns
                // midnight of that day.
                return _GetDateFromStr(StringValue).Date;
            }
            set
            {
                if (Type != SettingTypeEnum.DateValue)
                    throw new ArgumentException(string.Format("This setting has another type ({0}) than treated (SettingTypeEnum.DateValue)", Type));
                StringValue = value.ToString(_GetDateFormatProvider());
            }
        }

        public DateTime DateTimeValue
        {
            get
            {
                if (Type != SettingTypeEnum.DateTimeValue)
                    throw new ArgumentException(string.Format("This setting has another type ({0}) than treated (SettingTypeEnum.DateTimeValue)", Type));
                return _GetDateFromStr(StringValue);
            }
            set
            {
                if (Type != SettingTypeEnum.DateTimeValue)
                    throw new ArgumentException(string.Format("This setting has another type ({0}) than treated (SettingTypeEnum.DateTimeValue)", Type));
                StringValue = value.ToString(_GetDateFormatProvider());
            }
        }

        public DateTime TimeValue
        {
            get
            {
                if (Type != SettingTypeEnum.TimeValue)
                    throw new ArgumentException(string.Format("This setting has another type ({0}) than treated (SettingTypeEnum.TimeValue)", Type));
                // Returns the full parsed DateTime, including its date part, not just a time of
                // day.
                return _GetDateFromStr(StringValue);
            }
            set
            {
                if (Type != SettingTypeEnum.TimeValue)
                    throw new ArgumentException(string.Format("This setting has another type ({0}) than treated (SettingTypeEnum.TimeValue)", Type));
                StringValue = value.ToString(_GetDateFormatProvider());
            }
        }

        /// <summary>
        /// Held only in memory: StringValue does not carry it, and the copy constructor does not
        /// copy it.
        /// </summary>
        private CsFieldConfig[] csGroupValue;

        public CsFieldConfig[] CsGroupValue
        {
            get
            {
                if (Type != SettingTypeEnum.Group_CSFields)
                    throw new ArgumentException(string.Format("This setting has another type ({0}) than treated (SettingTypeEnum.Group_CSFields)", Type));
                return csGroupValue;
            }
            set
            {
                if (Type != SettingTypeEnum.Group_CSFields)
                    throw new ArgumentException(string.Format("This setting has another type ({0}) than treated (SettingTypeEnum.Group_CSFields)", Type));
                csGroupValue = value;
            }
        }

        /// <summary>
        /// Maps the type name read from the database, compared exactly and case-sensitive, so
        /// "Datetime" gives DateTimeValue and "Date" gives DateValue; any other text throws
        /// ArgumentException, and calling ToString on null throws.
        /// </summary>
        public static SettingTypeEnum GetTypeFromString(object type)
        {
            switch (type.ToString())
            {
                case "Number": return SettingTypeEnum.Number;
                case "Text": return SettingTypeEnum.Text;
                case "Datetime": return SettingTypeEnum.DateTimeValue;
                case "Date": return SettingTypeEnum.DateValue;
                case "Time": return SettingTypeEnum.TimeValue;
                case "Boolean": return SettingTypeEnum.Logical;
                case "Variant": return SettingTypeEnum.Variant;
                case "Color": return SettingTypeEnum.Color;
                case "db.DowntimeType": return SettingTypeEnum.db_DowntimeType;
                case "db.Users": return SettingTypeEnum.db_User;
                case "db.Views": return SettingTypeEnum.db_View;
                case "db.Units": return SettingTypeEnum.db_Unit;
                case "Language": return SettingTypeEnum.db_Language;
                case "db.DTTForRigg": return SettingTypeEnum.db_DTTForRigg;
                case "db.DTTLossType1": return SettingTypeEnum.db_DTTLossType1;
                case "File": return SettingTypeEnum.File;
                case "db.LossType": return SettingTypeEnum.db_lossType;
                case "ConnString": return SettingTypeEnum.connString;
                case "Languages": return SettingTypeEnum.Languages;
                case "RegionalSetting": return SettingTypeEnum.RegionalSetting;
                case "CsGroup": return SettingTypeEnum.Group_CSFields;
                default: throw new ArgumentException();
            }
        }

        public object ObjectValue
        {
            get
            {
                // Boxes the value through the typed accessor for the current Type. Number comes
                // back as double and the database id types as int via IntValue. Colours come back
                // as Color, the CsGroup array as stored, and the other text-like types as the raw
                // string. A Type that is not listed throws ArgumentOutOfRangeException.
                switch (Type)
                {
                    case SettingTypeEnum.Number: return DoubleValue;
                    case SettingTypeEnum.Text: return StringValue;
                    case SettingTypeEnum.DateTimeValue: return DateTimeValue;
                    case SettingTypeEnum.DateValue: return DateValue;
                    case SettingTypeEnum.TimeValue: return TimeValue;
                    case SettingTypeEnum.Logical: return BooleanValue;
                    case SettingTypeEnum.Variant: return StringValue;
                    case SettingTypeEnum.Color: return ColorValue;
                    case SettingTypeEnum.db_DowntimeType: return IntValue;
                    case SettingTypeEnum.db_User: return StringValue;
                    case SettingTypeEnum.db_View: return StringValue;
                    case SettingTypeEnum.db_Unit: return StringValue;
                    case SettingTypeEnum.db_Language: return StringValue;
                    case SettingTypeEnum.db_DTTForRigg: return IntValue;
                    case SettingTypeEnum.db_DTTLossType1: return IntValue;
                    case SettingTypeEnum.File: return StringValue;
                    case SettingTypeEnum.db_lossType: return IntValue;
                    case SettingTypeEnum.connString: return StringValue;
                    case SettingTypeEnum.Languages: return StringValue;
                    case SettingTypeEnum.RegionalSetting: return StringValue;
                    case SettingTypeEnum.Group_CSFields: return csGroupValue;
                    default: throw new ArgumentOutOfRangeException(string.Format("Setting type {0} not processed", Type));
                }
            }
        }

        /// <summary>
        /// Null after construction; SettingsManager fills it from the valid value rows that match
        /// this setting's id.
        /// </summary>
        public System.Collections.Generic.List<string> ValidValues;
        /// <summary>
        /// Holds the text of the valid value flagged as default, or empty text when none is
        /// flagged.
        /// </summary>
        public string DefaultValue;
        public string MinValue;
        public string MaxValue;

        /// <summary>
        /// Leaves StringValue null; SettingsManager assigns it after construction. The int id is
        /// cast to SettingSubject, and an enum cast never checks the range.
        /// </summary>
        public Setting(int aId, string aName, string aLocalizationKey, SettingTypeEnum aType, System.Collections.Generic.List<string> aValidValues, string aDefaultValue, string minValue, string maxValue, SettingSubject groupedUndersettingId)
        {
            Id = (SettingSubject)aId;
            Name = aName;
            LocalizationKey = aLocalizationKey;
            Type = aType;
            ValidValues = aValidValues;
            DefaultValue = aDefaultValue;
            MinValue = minValue;
            MaxValue = maxValue;
            GroupedUnderSettingId = groupedUndersettingId;
        }

        /// <summary>
        /// Copies field by field: ValidValues refers to the same list as the source, so a change
        /// made to the list through either setting shows in both; csGroupValue is not copied.
        /// </summary>
        public Setting(Setting aSetting)
        {
            Id = aSetting.Id;
            Name = aSetting.Name;
            LocalizationKey = aSetting.LocalizationKey;
            Type = aSetting.Type;
            ValidValues = aSetting.ValidValues;
            DefaultValue = aSetting.DefaultValue;
            StringValue = aSetting.StringValue;
            MinValue = aSetting.MinValue;
            MaxValue = aSetting.MaxValue;
            GroupedUnderSettingId = aSetting.GroupedUnderSettingId;
        }
    }
}
