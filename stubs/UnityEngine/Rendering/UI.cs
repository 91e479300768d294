// Stand-in for Unity's uGUI namespace: the game imports it but uses none of its types.
namespace UnityEngine.UI
{
    internal static class Namespace { }
}
