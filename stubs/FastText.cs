// Stand-in for FastText, the game's text library: a text component that keeps its text, colour and alignment where
// the host can read them, and draws nothing.
using FastText.Data;
using UnityEngine;

namespace FastText.Data
{
    public enum AlignmentOptions { Center }
}

namespace FastText
{
    public class FastText : MonoBehaviour
    {
        public Object? fontFamilyAsset { get; set; }
        public float fontSize { get; set; }
        public MeshRenderer meshRenderer => gameObject.GetComponent<MeshRenderer>();
        public MeshFilter meshFilter => gameObject.GetComponent<MeshFilter>();

        public string text { get; private set; } = "";
        public Color color { get; private set; } = Color.white;
        public AlignmentOptions alignment { get; private set; }

        public string GetText() => text;
        public void SetTextNonLocalized(string value) => text = value;
        public void SetTextColor(Color value) => color = value;
        public void SetAlignment(AlignmentOptions value) => alignment = value;
    }
}
