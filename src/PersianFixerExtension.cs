/*
 * Extension that reshapes Persian text with ArabicFixer: two Persian letters are first swapped to
 * code points the fixer handles. After the fixer runs, a per-character pass maps those and a few
 * other code points back to Persian forms.
 */
using UnityEngine;
using ArabicSupport;

public static class PersianFixerExtension
{
    public static string FixPersian(this string str, bool transNum)
    {

        if(string.IsNullOrEmpty(str))
        {
            return str;
        }

        string arabicText = str.Replace("ی", "\u064A").Replace("ک", "\u0643");
        // transNum is passed as the fixer's third argument; the second is always false.
        string fixedText = ArabicFixer.Fix(arabicText, false, transNum);

        string newText = string.Empty;
        for (int i = 0; i < fixedText.Length; i++)
        {
            if (fixedText[i] == '\uFE83') { newText += "آ"; }
            else if (fixedText[i] == '\u0643') { newText += "ک"; }
            else if (fixedText[i] == '\uFEDA') { newText += "ﮏ"; }
            else if (fixedText[i] == '\uFEF2') { newText += "ﯽ"; }
            else if (fixedText[i] == '\u064A') { newText += "ی"; }
            else newText += fixedText[i];
        }
        return newText;
    }
}
