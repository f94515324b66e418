/*
 * Geometry helpers for unit-quad placements, flat or bent. Corner points from CURVE_VERTICES are
 * optionally bent by GenerateCurvedVertex and moved to world space by a transform. They are then
 * sampled as a grid, tested for visibility, projected to a clipped screen area, or used to weight
 * how squarely the camera faces the quad. Remap, ShortestAngle and Clamp360 are scalar helpers,
 * and Remap drives the bend math.
 */
using UnityEngine;
using Beldenix;
using UnityEngine.Rendering;

namespace Beldenix
{
    public static class BeldenixFunctions
    {
        
    	/// <summary>
    	/// Returns rows*columns points in row-major order, each at a grid cell's centre, because px
    	/// and py run from 0.5/n to (n-0.5)/n. Starting at corner 0, local (0.5,0.5), px moves
    	/// toward -x and py toward -y. With rows=columns=2 the local points are (0.25,0.25),
    	/// (-0.25,0.25), (0.25,-0.25) and (-0.25,-0.25). Zero rows or columns give an empty array.
    	/// </summary>
    	public static Vector3[] GenerateWarpCorners(Camera camera, BeldenixPlacement placement, int rows, int columns)
        {
            Vector3 vx = CURVE_VERTICES[1] - CURVE_VERTICES[0];
            Vector3 vy = CURVE_VERTICES[2] - CURVE_VERTICES[0];
            Vector3[] samplePoints = new Vector3[columns * rows];
            int index = 0;
            for (int i = 0; i < rows; ++i)
            {
                float py = (i + 0.5f) / rows;
                for (int j = 0; j < columns; ++j)
                {
                    float px = (j + 0.5f) / columns;
                    Vector3 vertex = (vx * px) + CURVE_VERTICES[0] + (vy * py);
                    if (placement.meshBendAmount > 0.0f)
                    {
                        vertex = GenerateCurvedVertex(vertex,
                            placement.meshBendAmount, placement.meshBendAxis,
                            placement.meshBendDirection);
                    }
                    samplePoints[index] = placement.transform.TransformPoint(vertex);
                    ++index;
                }
            }
            return samplePoints;
        }

        /// <summary>
        /// Screen-space canvases treat worldPos as pixel coordinates, and orthographic cameras use
        /// the viewport square. For perspective cameras with backgroundAwareVisibility off, the
        /// point is visible when no collider on the visibility layers lies between camera and
        /// point, or when the nearest hit is the placement's own object. Every other case returns
        /// true.
        /// </summary>
        public static bool IsVisible(Camera camera, BeldenixPlacement placement, Vector3 worldPos, RaycastHit[] raycastBuffer)
        {
            if (placement.IsScreenSpaceCanvas())
            {
                return worldPos.x >= 0 && worldPos.x < camera.pixelWidth &&
                       worldPos.y >= 0 && worldPos.y < camera.pixelHeight;
            }

            if (camera.orthographic)
            {
                Vector3 vp = camera.WorldToViewportPoint(worldPos);
                if (vp.x >= 0 && vp.x < 1 && vp.y >= 0 && vp.y < 1)
                {
                    return true;
                }
                return false;
            }
            else
            {
                if (!BeldenixSDK.backgroundAwareVisibility)
                {
                    float pointDistance = Vector3.Distance(worldPos, camera.transform.position);
                    // RaycastNonAlloc stores at most raycastBuffer.Length hits, so the nearest hit
                    // is searched only among those stored.
                    int hitCount = Physics.RaycastNonAlloc(camera.transform.position, worldPos - camera.transform.position, raycastBuffer,
                        pointDistance, BeldenixPreferences.instance.visibilityLayerMask);

                    if (hitCount < 1)
                    {
                        return true;
                    }
                    else
                    {
                        float closest = float.PositiveInfinity;
                        int closestIndex = -1;
                        for (int j = 0; j < hitCount; ++j)
                        {
                            if (raycastBuffer[j].distance < closest)
                            {
                                closest = raycastBuffer[j].distance;
                                closestIndex = j;
                            }
                        }

                        if (closestIndex != -1)
                        {
                            return raycastBuffer[closestIndex].collider.gameObject == placement.gameObject;
                        }
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// Maps s from [A1,A2] onto [B1,B2]. InverseLerp clamps, so inputs outside the range give
        /// B1 or B2, and A1 equal to A2 gives B1.
        /// </summary>
        public static float Remap(float A1, float A2, float B1, float B2, float s)
        {
            float t = Mathf.InverseLerp(A1, A2, s);
            return Mathf.Lerp(B1, B2, t);
        }

        /// <summary>
        /// Bends one coordinate onto an arc of radius d: amount 0 gives d=5, nearly flat, and
        /// amount 10 or more gives d=1/π. Since t = coordinate/d, the arc length d*t equals the
        /// original coordinate, so width along the surface is kept. At amount 10, x=0.5 gives
        /// t=π/2, x≈0.318 and z=d≈0.318, a half circle; CONCAVE negates z.
        /// </summary>
        public static Vector3 GenerateCurvedVertex(Vector3 vertex, float amount, Axis axis, Curvature direction)
        {
            float d = Remap(0f, 10f, 5f, 1f / Mathf.PI, amount);
            float R = 1 / d;

            float t = 0;
            if (axis == Axis.Y)
            {
                // arc along Y axis
                t = Remap(-0.5f, 0.5f, -R / 2, R / 2,
                    vertex.x);
                vertex.x = Mathf.Sin(t) * d;
            }
            else
            {
                // arc along X axis
                t = Remap(-0.5f, 0.5f, -R / 2, R / 2,
                    vertex.y);
                vertex.y = Mathf.Sin(t) * d;
            }
            vertex.z = ((d - Mathf.Cos(t) * d)) * (direction == Curvature.CONCAVE ? -1 : 1);

            return vertex;
        }

        /// <summary>
        /// Uses the flat corners only, so bending is ignored; for an unmirrored transform Cross(v2,
        /// v1) points along the quad's local -Z.
        /// </summary>
        public static Vector3 GetMeshWorldNormal(GameObject screen)
        {
            Vector3 v1 = screen.transform.TransformPoint(CURVE_VERTICES[1]) - screen.transform.TransformPoint(CURVE_VERTICES[0]);
            Vector3 v2 = screen.transform.TransformPoint(CURVE_VERTICES[2]) - screen.transform.TransformPoint(CURVE_VERTICES[1]);
            return Vector3.Cross(v2, v1).normalized;
        }

        /// <summary>
        /// Gives 1 when the camera lies straight along the normal, 0 at 90° and -1 at 180°; for
        /// example, 45° gives 0.5.
        /// </summary>
        public static float CalculateScreenNormalWeight(Camera camera, GameObject screen)
        {
            Vector3 normal = GetMeshWorldNormal(screen);
            float angle = Vector3.Angle(normal, camera.transform.position - screen.transform.position);
            return 1 - (angle / 90f);
        }

        /// <summary>
        /// Corners are clamped to the pixel rect before the area is taken. The result is the sum of
        /// the shoelace areas of corner triangles (0,1,2) and (2,3,1). buffer must hold at least
        /// four entries.
        /// </summary>
        public static float CalculateVisibleArea(Camera camera, GameObject screen, Vector3[] buffer)
        {
            for (int i = 0; i < CURVE_VERTICES.Length; ++i)
            {
                Vector2 screenPos = camera.WorldToScreenPoint(screen.transform.TransformPoint(CURVE_VERTICES[i]));
                screenPos.x = Mathf.Clamp(screenPos.x, 0, camera.pixelWidth);
                screenPos.y = Mathf.Clamp(screenPos.y, 0, camera.pixelHeight);
                buffer[i] = screenPos;
            }

            // Triangles (0,1,2) and (2,3,1) split the quad along the 1–2 diagonal, so an unclipped
            // 100×100 pixel square gives 5000 + 5000 = 10000.
            return 0.5f * Mathf.Abs(
                    buffer[0].x * (buffer[1].y - buffer[2].y) +
                    buffer[1].x * (buffer[2].y - buffer[0].y) +
                    buffer[2].x * (buffer[0].y - buffer[1].y)
                ) + 0.5f * Mathf.Abs(
                    buffer[2].x * (buffer[3].y - buffer[1].y) +
                    buffer[3].x * (buffer[1].y - buffer[2].y) +
                    buffer[1].x * (buffer[2].y - buffer[3].y)
                );
        }

        public static bool IsVisible(Camera camera, GameObject screen)
        {
            foreach (Vector3 cv in CURVE_VERTICES)
            {
                // if any corner is visible, it'll count as visible
                if (IsVisible(camera, screen.transform.TransformPoint(cv)))
                {
                    return true;
                }
            }
            return IsVisible(camera, screen.transform.position);
        }

        public static bool IsVisible(Camera camera, Vector3 position)
        {
            Vector3 screenPos = camera.WorldToScreenPoint(position);
            // A positive z means the point is in front of the camera; x and y must also fall
            // inside the pixel rect.
            return screenPos.z > 0 && screenPos.x >= 0 && screenPos.y >= 0 && screenPos.x < camera.pixelWidth && screenPos.y < camera.pixelHeight;
        }

        /// <summary>
        /// Returns a signed difference in [-180,180]. From 350 to 10 the offset is -340, so to
        /// becomes 370 and the result is 20; from 10 to 350 gives -20.
        /// </summary>
        public static float ShortestAngle(float from, float to)
        {
            from = Clamp360(from);
            to = Clamp360(to);

            float offset = to - from;
            if (offset > 180)
            {
                to -= 360;
            }
            else if (offset < -180)
            {
                to += 360;
            }

            return to - from;
        }

        /// <summary>
        /// Wraps into [0,360) one whole turn at a time, so -30 becomes 330 and 720 becomes 0.
        /// </summary>
        public static float Clamp360(float value)
        {
            while (value < 0) value += 360;
            while (value >= 360) value -= 360;
            return value;
        }

        /// <summary>
        /// Corners of a unit quad centred on the origin in the local XY plane: top-right, top-left,
        /// bottom-right, bottom-left. The area and normal code depend on this order.
        /// </summary>
        public static Vector3[] CURVE_VERTICES = new Vector3[]
        {
            new Vector3(0.5f, 0.5f, 0f),
            new Vector3(-0.5f, 0.5f, 0f),
            new Vector3(0.5f, -0.5f, 0f),
            new Vector3(-0.5f, -0.5f, 0f),
        };
    }
}
