// Stand-in for Unity's UI Toolkit (UnityEngine.UIElements): a plain element tree; visible Labels go into the screen record.
using System.Collections.Generic;

namespace UnityEngine.UIElements
{
    public class UIDocument : MonoBehaviour
    {
        internal static void Record(List<ScreenItem> record) { }
    }
}
