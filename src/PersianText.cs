/*
 * UI component that lays out raw text with a TextGenerator sized to the attached Text's rect,
 * turns each predicted wrap into an explicit line break, then runs FixPersian on the result and
 * assigns it to the Text. The unmodified input is kept so that a rect size change can redo the
 * layout.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;
using System.Text.RegularExpressions;
using System.Collections.Generic;


[AddComponentMenu("UI/PersianText")]
public class PersianText : UIBehaviour
{
    private string _rawText = string.Empty;
    private TextGenerator predictGen;
    private Text textComp;

    public bool transNum = true;
    private bool removeHtml;

    public bool ingoreSizeChange = false;
    public void SetPersianText(string text)
    {
        if (textComp == null)
        {
            textComp = GetComponent<Text>();
            if (textComp)
            {
                // Rich-text support is read only when the Text is first found, so toggling
                // supportRichText later has no effect here; when it is on, tags are stripped
                // before measuring rather than rendered.
                removeHtml = textComp.supportRichText;
            }
        }
        if (textComp == null)
            return;

        if (predictGen == null)
            predictGen = new TextGenerator();

        _rawText = text;

        if (removeHtml)
        {
            _rawText = replaceHtmlTag(_rawText);
        }

        predictGen.Populate(_rawText, textComp.GetGenerationSettings(textComp.rectTransform.rect.size));
        string newTxt = string.Empty;

        IList<UILineInfo> lstLines = predictGen.lines;
        for (int i = 0; i < lstLines.Count; i++)
        {
            // Each line's text runs from its start index to the next line's start. For example,
            // starts 0 and 12 give characters 0 to 11, then a '\n' unless the slice already ends
            // in a line break.
            if (i < lstLines.Count - 1)
            {
                //Not last line
                newTxt += _rawText.Substring(lstLines[i].startCharIdx,(lstLines[i+1].startCharIdx - lstLines[i].startCharIdx));

                //Not empty and not end with '\n'
                if(newTxt.Length > 0 && newTxt[newTxt.Length-1] != '\n' && newTxt[newTxt.Length-1] != '\r')
                { 
                    newTxt += '\n';
                }
            }
            else
            {
                newTxt += _rawText.Substring(lstLines[i].startCharIdx);
            }
        }

        textComp.text = newTxt.FixPersian(transNum);

    }

    protected override void OnRectTransformDimensionsChange()
    {
        base.OnRectTransformDimensionsChange();
        // This reuses _rawText, which already has its tags removed; ingoreSizeChange turns the
        // relayout off.
        if(!string.IsNullOrEmpty(_rawText) && !ingoreSizeChange)
            this.SetPersianText(_rawText);
    }

    static string replaceHtmlTag(string html)
    {
        string text = Regex.Replace(html, "<[^>]+>", string.Empty);
        text = Regex.Replace(text, "&[^;]+;", string.Empty);
        return text;
    }
}
