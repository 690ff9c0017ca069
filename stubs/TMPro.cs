// Stand-in for TextMeshPro: a text component that keeps what is set on it.
using UnityEngine;

namespace TMPro
{
    public enum TextAlignmentOptions { Left = 513, Center = 514, Right = 516 }

    [System.Flags]
    public enum FontStyles { Normal = 0, Bold = 1, Italic = 2, Underline = 4 }

    public class TextMeshPro : Behaviour
    {
        public string text { get; set; } = "";
        public Color color { get; set; } = Color.white;
        public TextAlignmentOptions alignment { get; set; } = TextAlignmentOptions.Center;
        public float fontSizeMax { get; set; } = 36f;
        public FontStyles fontStyle { get; set; }

        /// <summary>
        /// Only stores text, ignoring syncTextInputBox; TextMeshPro also redraws its mesh.
        /// </summary>
        public void SetText(string sourceText, bool syncTextInputBox) { text = sourceText; }
    }
}
