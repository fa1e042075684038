/*
 * A list of strings that also holds one brand colour, which is set when it is constructed.
 */
using System.Collections.Generic;
namespace BelbeNia
{
    public class Colors : List<string>
    {
        public string BrandColor { get; set; }
        public Colors(string Color1)
        {
            BrandColor = Color1;
        }
    }
}
