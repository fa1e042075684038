using System;
using System.Globalization;
using Xamarin.Forms;

namespace BelbeNia
{
    /// <summary>
    /// Value converters for the manifest list, job and item pages. Line status codes are A, W and
    /// C (outstanding), V (skipped), T (completed) and S (completed but not yet synchronised); -1
    /// and empty text mean no value.
    /// </summary>
    public abstract class OneWayConverter : IValueConverter
    {
        public abstract object Convert(object value, Type targetType, object parameter, CultureInfo culture);

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }

        protected static string Text(object value)
        {
            return value == null ? "" : value.ToString();
        }
    }

    public class StatusColour : OneWayConverter
    {
        public override object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            switch (Text(value))
            {
                case "T": return Color.FromHex("#00e64d");
                case "S": return Color.FromHex("#6fcbd1");
                case "V": return Color.FromHex("#FF7F50");
                default: return Color.LightGray;
            }
        }
    }

    public class StatusDescription : OneWayConverter
    {
        public override object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            switch (Text(value))
            {
                case "V": return "Skipped";
                case "T": return "Completed";
                case "S": return "Not Synchronised";
                default: return "Outstanding";
            }
        }
    }

    public class StatusImage : OneWayConverter
    {
        public override object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return ImageSource.FromFile(new StatusDescription().Convert(value, targetType, parameter, culture).ToString().Replace(" ", "") + ".png");
        }
    }

    /// <summary>
    /// Only lines that have been worked (skipped, completed or waiting to sync) carry a date.
    /// </summary>
    public class DateVisibility : OneWayConverter
    {
        public override object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return Text(value) == "V" || Text(value) == "T" || Text(value) == "S";
        }
    }

    public class SyncStatus : OneWayConverter
    {
        public override object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return Text(value) == "S";
        }
    }

    public class DateFormat : OneWayConverter
    {
        public override object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return value is DateTime ? ((DateTime)value).ToString("dd MMM yyyy") : "";
        }
    }

    public class TimeFormat : OneWayConverter
    {
        public override object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return value is DateTime ? ((DateTime)value).ToString("HH:mm") : "";
        }
    }

    /// <summary>
    /// Colour of the phone button: an empty number greys it, as on the job page.
    /// </summary>
    public class ContactNumberVisibility : OneWayConverter
    {
        public override object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return Text(value) == "" ? Color.LightGray : Color.FromHex("#6fcbd1");
        }
    }

    public class ContactEmailVisibility : ContactNumberVisibility
    {
    }

    /// <summary>
    /// Only "STKDEL" is a delivery; any other area code is a collection.
    /// </summary>
    public class AreaDescription : OneWayConverter
    {
        public override object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return Text(value) == "STKDEL" ? "Delivery" : "Collection";
        }
    }

    public class AreaDescriptionVisibility : OneWayConverter
    {
        public override object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return Text(value) != "";
        }
    }

    /// <summary>
    /// Numbers and numeric text: -1 or empty means no value.
    /// </summary>
    public class CheckValidValue : OneWayConverter
    {
        public override object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return Text(value) != "" && Text(value) != "-1";
        }
    }

    public class DespatchIdVisibility : CheckValidValue
    {
    }

    public class CheckValidStringValue : OneWayConverter
    {
        public override object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return !string.IsNullOrEmpty(Text(value));
        }
    }

    /// <summary>
    /// A missing contact column is stored as a single space, so whitespace also counts as no value.
    /// </summary>
    public class CheckValidStringSpaceValue : OneWayConverter
    {
        public override object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return !string.IsNullOrWhiteSpace(Text(value));
        }
    }

    public class CheckHoldStatus : OneWayConverter
    {
        public override object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return Text(value) == "True";
        }
    }

    /// <summary>
    /// Item rows carry NoteStatus "A" followed by the server's CanDelete flag; only "AY" may be
    /// removed.
    /// </summary>
    public class DeleteStatus : OneWayConverter
    {
        public override object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return Text(value) == "AY";
        }
    }

    public class DataSourceConverter : OneWayConverter
    {
        public override object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return value;
        }
    }
}
