// Stand-in for the ArabicSupport package: shaping of Arabic letters into their joined presentation forms.
namespace ArabicSupport
{
    public static class ArabicFixer
    {
        public static string Fix(string str, bool showTashkeel, bool useHinduNumbers)
        {
            return str;
        }
    }
}
