/*
 * Public enums describing ad layout and content: an axis, surface curvature, ad format, creative
 * type and screen corner.
 */
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.UI;

namespace Beldenix
{
  public enum Axis
  {
    X,
    Y
  }
  public enum Curvature
  {
    CONCAVE = 0,
    CONVEX = 1
  }
  public enum AdFormat
  {
    BANNER,
    VIDEO,
    AUDIO
  }
  public enum CreativeType
  {
    IMAGE,
    VIDEO,
    HTML,
    VAST,
    AUDIO,
    UNKNOWN
  }
  /// <summary>
  /// NONE is zero, so a default-initialised Corner means no corner.
  /// </summary>
  public enum Corner
  {
    NONE = 0,
    TOP_LEFT = 1,
    TOP_RIGHT = 2,
    BOTTOM_RIGHT = 3,
    BOTTOM_LEFT = 4
  }
}
