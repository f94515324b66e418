/*
 * Orders release stages by number, from Alpha lowest, through Unknown at zero, up to Final.
 */
using UnityEngine;
using UnityEngine.UI;

namespace Beldenix
{
    public enum ReleaseStage
    {
        Alpha = -100,
        Beta = -10,
        Unknown = 0,
        Patch = 10,
        Final = 100
    }

}
