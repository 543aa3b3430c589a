/*
 * A TEXT and VALUE pair, filled by BusinessLayer from XML attributes.
 */
namespace EVROLIN.Data
{
    public class SELECTOPTION
    {
        public string TEXT { get; set; }
        public string VALUE { get; set; }
    }
}
