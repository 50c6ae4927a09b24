/*
 * TextBlock XAML is normalized so the text sits as element content, without a Text attribute or a
 * self-closing tag. The constructor's steps run in a fixed order: cut the content, cut the Text
 * attribute, open up a self-closing tag, then reinsert the text, preferring content over the
 * attribute. For example, <TextBlock Text="Hi" FontSize="10"/> has no content, loses Text="Hi",
 * becomes <TextBlock  FontSize="10"></TextBlock>, and ends as <TextBlock
 * FontSize="10">Hi</TextBlock> with Value "Hi". All changes are made as string edits on one
 * StringBuilder.
 */
using System.Text;
using System.Text.RegularExpressions;

namespace Pilot.Xps.Domain.Labels
{
    internal class TextBlockXamlHandler
    {
        private readonly StringBuilder _textBlockXaml;
        private readonly RegexOptions _options = RegexOptions.Compiled | RegexOptions.Singleline;

        public TextBlockXamlHandler(string textBlockXml)
        {
            // A null or empty input is treated as an empty TextBlock.
            _textBlockXaml = string.IsNullOrEmpty(textBlockXml) 
                ? new StringBuilder("<TextBlock></TextBlock>") 
                : new StringBuilder(textBlockXml);

            Value = CutTextBlockValue();

            var attributeValue = CutTextAttribute();
            MakeNormalTextBlock();

            if (string.IsNullOrEmpty(Value))
            {
                Value = attributeValue;
            }

            SetValue(Value);
        }

        public string Value { get; }

        public string GetNormalTextBlockXaml()
        {
            return _textBlockXaml.ToString();
        }

        private static string RemoveNewLines(string str)
        {
            // Only CR and LF are trimmed, at both ends; spaces and tabs are kept.
            return str.Trim('\r', '\n');
        }

        private void SetValue(string value)
        {
            // The value is inserted as raw markup, so content such as <LineBreak/> stays a child
            // element and an attribute value stays in its escaped form.
            _textBlockXaml.Replace("</TextBlock>", value + "</TextBlock>");
        }
        

        private bool IsNormalTextBlock(string xml)
        {
            var regex = new Regex(@"<TextBlock(.*?)>(.*?)</TextBlock>", _options);
            return regex.IsMatch(xml);
        }
        
        private string CutTextAttribute()
        {
            // The lookarounds capture only the text between Text=" and the next quote. Only the
            // first match is cut, and the whole Text="…" is removed along with it.
            var regex = new Regex(@"(?<=Text="")(.*?)(?="")", _options);

            var str = _textBlockXaml.ToString();
            if (regex.IsMatch(str))
            {
                var matchValue = regex.Match(str).Value;
                _textBlockXaml.Replace("Text=\"" + matchValue + "\"", "");
                return matchValue;
            }

            return string.Empty;
        }

        private string CutTextBlockValue()
        {
            // The greedy, Singleline (.*) makes the value run to the last </TextBlock>, across
            // nested elements and line breaks.
            var regex = new Regex(@"(<TextBlock(.*?)>)(?<value>(.*))(</TextBlock>)", _options);

            var str = _textBlockXaml.ToString();
            if (regex.IsMatch(str))
            {
                var group = regex.Match(str).Groups["value"];
                var value = group.Value;
                if (!string.IsNullOrEmpty(value))
                {
                    // Only the content is removed, so the same text inside an attribute value stays.
                    _textBlockXaml.Remove(group.Index, group.Length);
                    return RemoveNewLines(value);
                }
            }

            return string.Empty;
        }

        private void MakeNormalTextBlock()
        {
            // convert unary tag to binary
            if (!IsNormalTextBlock(_textBlockXaml.ToString()))
            {
                // This branch runs only when no opening and closing TextBlock pair matched, i.e.
                // for a self-closing element; every "/>" is turned into "></TextBlock>".
                _textBlockXaml.Replace("/>", "></TextBlock>");
            }
        }
    }
}
