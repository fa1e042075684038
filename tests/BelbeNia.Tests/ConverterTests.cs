/*
 * Checks the value converters that the job pages bind to. They map status and area codes to
 * labels, hide values that count as missing (-1, empty or blank) and give hold, delete and
 * contact-number states their flags or colour.
 */
using System;
using Xamarin.Forms;
using Xunit;

namespace BelbeNia.Tests
{
    /// <summary>
    /// The display rules of the job list and job pages: status codes, -1 and blank values.
    /// </summary>
    public class ConverterTests
    {
        /// <summary>
        /// Each converter is called with object as the target type and with no parameter or
        /// culture, so only the input value decides the result.
        /// </summary>
        static object Convert(IValueConverter converter, object value) => converter.Convert(value, typeof(object), null, null);

        [Fact]
        public void StatusCodesAndMissingValuesFollowTheDataLayer()
        {
            Assert.Equal("Outstanding", Convert(new StatusDescription(), "W"));
            Assert.Equal("Skipped", Convert(new StatusDescription(), "V"));
            Assert.Equal("Not Synchronised", Convert(new StatusDescription(), "S"));
            // Only "T" shows a date here; "A" hides it.
            Assert.Equal(false, Convert(new DateVisibility(), "A"));
            Assert.Equal(true, Convert(new DateVisibility(), "T"));

            Assert.Equal("Delivery", Convert(new AreaDescription(), "STKDEL"));
            Assert.Equal("Collection", Convert(new AreaDescription(), "STKCOL"));
            // An empty area code hides the area label, not just its text.
            Assert.Equal(false, Convert(new AreaDescriptionVisibility(), ""));

            // -1 as a double counts as missing, the same as an empty string; "14" counts as
            // present.
            Assert.Equal(false, Convert(new CheckValidValue(), -1d));
            Assert.Equal(false, Convert(new CheckValidValue(), ""));
            Assert.Equal(true, Convert(new CheckValidValue(), "14"));
            // The space-aware checker treats a lone space as blank, while the plain string checker
            // accepts it.
            Assert.Equal(false, Convert(new CheckValidStringSpaceValue(), " "));
            Assert.Equal(true, Convert(new CheckValidStringValue(), " "));
            Assert.Equal(true, Convert(new CheckHoldStatus(), "True"));
            // The hold check compares the text exactly, so "true" in lower case does not count as
            // on hold.
            Assert.Equal(false, Convert(new CheckHoldStatus(), "true"));
            // A missing contact number is shown in light grey rather than hidden.
            Assert.Equal(Color.LightGray, Convert(new ContactNumberVisibility(), ""));

            // "AY" counts as deleted and "AN" does not.
            Assert.Equal(true, Convert(new DeleteStatus(), "AY"));
            Assert.Equal(false, Convert(new DeleteStatus(), "AN"));
        }
    }
}
