// Stand-in for the asset pack's hyperspace prefab controller: holds its shell renderer and light source (it fades nothing).
using UnityEngine;

public class HyperspaceEffectController : MonoBehaviour
{
    public Renderer hyperspaceShellRenderer;
    public Light hyperspaceLightSource;
}
