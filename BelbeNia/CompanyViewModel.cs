/*
 * Holds read-only company details for display and keeps a shared list that the static constructor
 * fills with one sample company. Property values can be set only through the constructor, because
 * every setter is private. ClickCommand gives a bound view a command that opens its string
 * parameter as a URI on the device.
 */
using System;
using System.Collections.Generic;
using System.Windows.Input;
using Xamarin.Forms;

namespace BelbeNia
{
    class CompanyViewModel
    {
        public double CompId
        { get;
        private set;
        }
        
        public String AccCode
        { get;
        private set;
        }

        public String CompanyName
        { get;
        private set;
        }

        public String LocationDetails
        { get;
        private set; }

        public String PrimaryContact
        { get;
        private set; }

        public String Phone
        { get;
        private set; }

        public String Website
        { get;
        private set; }

        /// <summary>
        /// Static list shared by all instances, assigned once in the static constructor before the
        /// type is first used.
        /// </summary>
        public static IList<CompanyViewModel> All
        { get;
        private set;
        }

        public CompanyViewModel(double _CompId, string _AccCode, string _CompanyName, string _LocationDetails, string _PrimaryContact, string _Phone, string _Website)
        {
            CompId = _CompId;
            AccCode = _AccCode;
            CompanyName = _CompanyName;
            LocationDetails = _LocationDetails;
            PrimaryContact = _PrimaryContact;
            Phone = _Phone;
            Website = _Website;
    }

        static CompanyViewModel()
        {
            var list = new List<CompanyViewModel>()
            {
                new CompanyViewModel(1, "Account Code", "Comany Name", "Location Details", "Primary Contact", "0100 000 0000", "www.sample-company.example")
            };

            All = list;
        }

        /// <summary>
        /// Each read builds a new Command. The parameter must be an absolute URI string, because
        /// new Uri throws on relative or null input.
        /// </summary>
        public ICommand ClickCommand { get
            {
                return new Command<string> ((string url) =>
               {
                 Device.OpenUri(new Uri(url));
               });
            }
        }

    }
}
