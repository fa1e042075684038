/*
 * A settable record that pairs a menu title and icon with a page type.
 */
using System;

namespace BelbeNia
{
    public class MasterPageItem
    {
        public string Title { get; set; }

        public string IconSource { get; set; }

        public Type TargetType { get; set; }
    }
}
