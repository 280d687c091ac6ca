using System.Globalization;

namespace Renrelia.Hostpanel.Plugins.Paystack.Domain;

// Shortening a text to a destination with a length limit.
//
// A plain Substring(0, n) can cut between the two halves of a surrogate pair, such as an
// emoji, and send a lone surrogate, which is not valid text.
internal static class PaystackTexts
{
    // The longest start of the value within the given length, counted in UTF-16 characters,
    // cut only between whole text elements, so an emoji is whole or absent, never half.
    public static string Truncate(string value, int maxLength)
    {
        if (value.Length <= maxLength)
        {
            return value;
        }

        // This stays 0 when the first element alone is longer than maxLength, and the result is
        // then empty.
        var end = 0;

        // Walk the text element by element and stop before the first one that would not fit.
        var elements = StringInfo.GetTextElementEnumerator(value);
        while (elements.MoveNext())
        {
            // The UTF-16 index just past this element. For "ab👍" (four characters) with maxLength
            // 3, "ab" ends at 2 and the emoji would end at 4, so "ab" is returned.
            var next = elements.ElementIndex + ((string)elements.Current).Length;
            if (next > maxLength)
            {
                break;
            }

            end = next;
        }

        return value[..end];
    }
}
