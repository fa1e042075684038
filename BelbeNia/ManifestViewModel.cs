/*
 * Keeps manifest line records whose properties can only be set by the constructor, plus a static
 * list that is seeded with one sample record when the class is first used.
 */
using System;
using System.Collections.Generic;

namespace BelbeNia
{
    class ManifestViewModel
    {
        //this class used liku a model, it holds manifest data to be displayed on the manifestViewPage
        public double ManifestId { get; private set; }
        public double ManifestLineId { get; private set; }
        public string Detail { get; private set; }
        public string LineStatus { get; private set; }
        public DateTime ModifiedDT { get; private set; }
        /// <summary>
        /// The static constructor fills this list before any member of the class is first accessed,
        /// and all callers share it.
        /// </summary>
        public static IList<ManifestViewModel> All { get; private set; }

        static ManifestViewModel()
        {
            All = new List<ManifestViewModel>
                    {
                        new ManifestViewModel (1,2,"Hello, XAML","A",DateTime.Now)
                    };


        }

        /// <summary>
        /// Each argument is copied into its property as given, with no checks, so null strings are
        /// kept.
        /// </summary>
        public ManifestViewModel(double _ManifestId, double _ManifestLineId, string _Detail,
            string _LineStatus, DateTime _ModifiedDT)
        {
            ManifestId = _ManifestId;
            ManifestLineId = _ManifestLineId;
            Detail = _Detail;
            LineStatus = _LineStatus;
            ModifiedDT = _ModifiedDT;
        }
    }
}
