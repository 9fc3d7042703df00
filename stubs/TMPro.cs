// Stand-in for TextMeshPro's text component, which can't be had here: it holds the text and the
// settings that the mod writes; nothing is drawn.
using UnityEngine;

namespace TMPro
{
    public enum TextOverflowModes { Overflow, Ellipsis, Masking, Truncate }

    public class TMP_Text : MonoBehaviour
    {
        public string text = "";
        public Color color = Color.white;
        public bool enableWordWrapping = true;
        public TextOverflowModes overflowMode = TextOverflowModes.Ellipsis;
    }
}
