/*
 * Pins the markup that OxkConverter.makeHTML builds from tagged subtitle text: ruby, line breaks
 * and spaces, italics and colour, and filling the {$...} fields of an HTML template.
 */
using Xunit;

namespace UDTalk.Tests
{
    public class OxkConverterTests
    {
        [Fact]
        public void RubyLineBreaksAndSpaces()
        {
            // \N becomes <br />, \D becomes ー, and a space becomes &nbsp with no semicolon.
            Assert.Equal("<ruby><rb>漢字</rb><rt>かんじ</rt></ruby>です&nbspね<br />次ー",
                OxkConverter.makeHTML("{\\r1}漢字{\\r2}かんじ{\\r0}です ね\\N次\\D", "", "", "", ""));
        }

        [Fact]
        public void ItalicAndColour()
        {
            // Colour codes keep their last six hex digits in order, so &H00FF0000& becomes
            // #FF0000, and a new colour closes the previous font.
            Assert.Equal("<font color=\"#FF0000\">赤</font><font color=\"#00FF00\"><i>緑</i></font>",
                OxkConverter.makeHTML("{\\c&H00FF0000&}赤{\\i1}{\\c&H0000FF00&}緑{\\i0}", "", "", "", ""));
            Assert.Equal("赤<font color=\"#0000FF\">青</font><font color=\"#00FF00\">緑</font>",
                OxkConverter.makeHTML("赤{\\c&H000000FF&}青{\\c&H0000FF00&}緑", "", "", "", ""));
        }

        [Fact]
        public void FillsTheTemplate()
        {
            Assert.Equal("<p class=\"left center\" style=\"font-size:12;width:80\">字幕</p>",
                OxkConverter.makeHTML("字幕", "left", "center", "12", "80", "<p class=\"{$arrangement} {$alignment}\" style=\"font-size:{$fontSize};width:{$width}\">{$subtitle}</p>"));
        }
    }
}
