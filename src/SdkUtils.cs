/*
 * Static helpers used for ad display: an MD5 hex digest, cached solid-color textures, an
 * RGB-to-hue conversion, a language-code mapping and mesh builders. CreateMesh builds a square
 * grid centred on the origin, spanning -0.5 to 0.5, with UVs from 0 to 1, and can bend it through
 * BendMesh. CreateCornerMesh builds a smaller grid over a rectangle at one corner of that same
 * square, with extra vertices where the rectangle's edges fall between grid lines. It then bends
 * the result by interpolating between curved grid-line positions.
 * BeldenixFunctions.GenerateCurvedVertex does the per-vertex curving for both builders.
 */
using System;
using System.Collections.Generic;

using System.Security.Cryptography;
using System.Text;
using UnityEngine;

namespace Beldenix
{
    public sealed class SdkUtils
    {
        /// <summary>
        /// Utility function for hash.
        /// </summary>
        /// <returns>The hash.</returns>
        /// <param name="text">Text.</param>
        internal static string Md5Hash(string text)
        {
            // The bytes come from Encoding.Default, so for non-ASCII text the digest depends on
            // the runtime's default encoding.
            using (var md5 = System.Security.Cryptography.MD5.Create())
            {
                byte[] result = md5.ComputeHash(System.Text.Encoding.Default.GetBytes(text));
                StringBuilder sb = new StringBuilder();
                for (int i = 0; i < result.Length; i++)
                {
                    // Lowercase hex, two characters per byte, so the 16-byte MD5 result always
                    // gives a 32-character string.
                    sb.Append(result[i].ToString("x2"));
                }
                return sb.ToString();
            }
        }

        /// <summary>
        /// Cache keyed by exact Color value; nothing in this class removes entries, so each
        /// distinct colour keeps its 4x4 texture for as long as the static map lives.
        /// </summary>
        private static Dictionary<Color, Texture2D> colorTextureMap = new Dictionary<Color, Texture2D>();

        /// <summary>
        /// Repeated calls with the same r, g and b return the same Texture2D instance; alpha is
        /// always 1.
        /// </summary>
        public static Texture2D GetColorTexture(float r, float g, float b)
        {
            int width = 4;
            int height = 4;
            Color color = new Color(r, g, b);
            // Lookup uses exact float equality, so colours that differ only by rounding get
            // separate textures.
            if (colorTextureMap.ContainsKey(color))
            {
                return colorTextureMap[color];
            }

            Texture2D newTexture2d = new Texture2D(width, height);
            Color[] pixels = new Color[width * height];
            for (int i = 0; i < pixels.Length; i++)
            {
                pixels[i] = color;
            }
            newTexture2d.SetPixels(pixels);
            // Apply uploads the filled pixels; without it the texture would not show the colour.
            newTexture2d.Apply();

            colorTextureMap.Add(color, newTexture2d);

            return newTexture2d;
        }

        /// <summary>
        /// Returns hue in degrees, 0 up to but not including 360; any grey, where all three
        /// channels are equal, returns 0. Scaling by 255 leaves the ratios unchanged. Example: (1,
        /// 0.5, 0) gives max r, so (127.5 - 0) / 255 = 0.5, which times 60 is 30.
        /// </summary>
        public static float GetHue(float r, float g, float b)
        {
            r *= 255;
            g *= 255;
            b *= 255;

            float min = Mathf.Min(Math.Min(r, g), b);
            float max = Mathf.Max(Math.Max(r, g), b);

            if (min == max)
            {
                return 0;
            }

            float hue = 0;

            // When channels tie for the maximum, red wins over green and green over blue.
            if (max == r)
            {
                hue = (g - b) / (max - min);
            }
            else if (max == g)
            {
                hue = 2 + (b - r) / (max - min);
            }
            else
            {
                hue = 4 + (r - g) / (max - min);
            }

            hue *= 60;
            // Negative results occur only in the red branch. Example: (1, 0, 0.5) gives (0 -
            // 127.5) / 255 = -0.5, then -30, then 330.
            if (hue < 0)
            {
                hue += 360;
            }

            return hue;
        }

        /// <summary>
        /// Changes the given mesh in place and returns that same mesh. With meshSquareNumber -1,
        /// each vertex is curved directly and shifted by offsetZ. Otherwise each vertex is placed
        /// on the line between the curved positions of the two grid lines around it, so points
        /// inside a cell follow the straight segment between curved grid vertices. For Axis.X the
        /// cells run along y, and for Axis.Y along x; any other Axis value leaves vertices
        /// unchanged in that mode.
        /// </summary>
        public static Mesh BendMesh(Mesh mesh, float radius, Axis horizontal, Curvature vertical, float offsetZ = 0f, int meshSquareNumber = -1)
        {
            Vector3[] vertices = mesh.vertices;
            // Used only in the grid branches; the -1 branch never reads it.
            float meshSizeOfCell = 1f / meshSquareNumber;
            for (int i = 0; i < vertices.Length; i++)
            {
                if (meshSquareNumber == -1)
                {
                    Vector3 convertedVector3 = BeldenixFunctions.GenerateCurvedVertex(vertices[i], radius, horizontal, vertical);
                    vertices[i] = new Vector3(convertedVector3.x, convertedVector3.y, convertedVector3.z + offsetZ);
                }
                else if (horizontal == Axis.X)
                {
                    Vector3 previous = vertices[i];
                    // Grid lines sit at -0.5 plus whole cells. Example: cell 0.25 and y 0.25 gives
                    // 0.75 / 0.25 = 3 for both floor and ceil, so downer and upper are both 0.25.
                    float downer = Mathf.Floor((previous.y + 0.5f) / (meshSizeOfCell)) * meshSizeOfCell - 0.5f;
                    float upper = Mathf.Ceil((previous.y + 0.5f) / (meshSizeOfCell)) * meshSizeOfCell - 0.5f;
                    // Equal bounds mean the vertex lies on a grid line; rate 0 avoids dividing by
                    // zero and uses that line's curved position as is.
                    float rate = (upper != downer) ? (previous.y - downer) / (upper - downer) : 0;

                    Vector3 vertex1 = new Vector3(previous.x, downer, previous.z);
                    Vector3 vertex2 = new Vector3(previous.x, upper, previous.z);
                    Vector3 convertedVertex1 = BeldenixFunctions.GenerateCurvedVertex(vertex1, radius, horizontal, vertical);
                    Vector3 convertedVertex2 = BeldenixFunctions.GenerateCurvedVertex(vertex2, radius, horizontal, vertical);
                    // offsetZ is added only to z, after the interpolation.
                    vertices[i] = new Vector3(convertedVertex1.x + (convertedVertex2.x - convertedVertex1.x) * rate, convertedVertex1.y + (convertedVertex2.y - convertedVertex1.y) * rate, convertedVertex1.z + (convertedVertex2.z - convertedVertex1.z) * rate + offsetZ);
                }
                else if (horizontal == Axis.Y)
                {
                    Vector3 previous = vertices[i];
                    // Grid lines sit at -0.5 plus multiples of the cell, as above. For example, with
                    // cell 0.25 and x 0.1: left is 0, right is 0.25 and rate is 0.4.
                    float left = Mathf.Floor((previous.x + 0.5f) / (meshSizeOfCell)) * meshSizeOfCell - 0.5f;
                    float right = Mathf.Ceil((previous.x + 0.5f) / (meshSizeOfCell)) * meshSizeOfCell - 0.5f;
                    float rate = (right != left) ? (previous.x - left) / (right - left) : 0;

                    Vector3 vertex1 = new Vector3(left, previous.y, previous.z);
                    Vector3 vertex2 = new Vector3(right, previous.y, previous.z);
                    Vector3 convertedVertex1 = BeldenixFunctions.GenerateCurvedVertex(vertex1, radius, horizontal, vertical);
                    Vector3 convertedVertex2 = BeldenixFunctions.GenerateCurvedVertex(vertex2, radius, horizontal, vertical);
                    vertices[i] = new Vector3(convertedVertex1.x + (convertedVertex2.x - convertedVertex1.x) * rate, convertedVertex1.y + (convertedVertex2.y - convertedVertex1.y) * rate, convertedVertex1.z + (convertedVertex2.z - convertedVertex1.z) * rate + offsetZ);
                }
            }
            // Unity's Mesh.vertices hands out a copy, so the edited array has to be assigned back
            // for the changes to take effect.
            mesh.vertices = vertices;

            return mesh;
        }

        /// <summary>
        /// Builds (n+1)^2 vertices row by row from bottom to top, left to right within a row, all
        /// with z 0. Example: n 2 puts vertices at -0.5, 0 and 0.5 on each axis, giving 9 vertices
        /// and 8 triangles (24 indices).
        /// </summary>
        public static Mesh CreateMesh(int meshSquareNumber, float radian, Axis horizontal, Curvature vertical)
        {
            Mesh mesh = new Mesh();
            mesh.name = "BeldenixMesh";

            Vector3[] vertices = new Vector3[(meshSquareNumber + 1) * (meshSquareNumber + 1)];
            int index = 0;
            for (int h = 0; h <= meshSquareNumber; h++)
            {
                for (int w = 0; w <= meshSquareNumber; w++)
                {
                    vertices[index] = new Vector3((w - meshSquareNumber / 2f) / meshSquareNumber, (h - meshSquareNumber / 2f) / meshSquareNumber);
                    index++;
                }
            }
            mesh.vertices = vertices;

            // Two triangles per cell, three indices each.
            int[] triangles = new int[meshSquareNumber * meshSquareNumber * 6];
            int triangleIndex = 0;
            int meshMakeIndex = 0;
            for (int i = 0; i < meshSquareNumber; i++)
            {
                for (int j = 0; j < meshSquareNumber; j++)
                {
                    // For a cell whose bottom-left vertex is k, the triangles are (k, k+n+1, k+1)
                    // and (k+1, k+n+1, k+n+2). With n 2, the first cell gives (0, 3, 1) and (1, 3,
                    // 4).
                    triangles[triangleIndex] = meshMakeIndex;
                    triangles[triangleIndex + 3] = triangles[triangleIndex + 2] = meshMakeIndex + 1;
                    triangles[triangleIndex + 4] = triangles[triangleIndex + 1] = meshMakeIndex + meshSquareNumber + 1;
                    triangles[triangleIndex + 5] = meshMakeIndex + meshSquareNumber + 2;
                    triangleIndex += 6;
                    meshMakeIndex++;
                }
                // Each row has n+1 vertices but only n cells, so the last vertex of a row is
                // skipped to reach the next row's start.
                meshMakeIndex++;
            }
            mesh.triangles = triangles;

            mesh.RecalculateNormals();

            Vector2[] uv = new Vector2[vertices.Length];
            for (int i = 0; i < uv.Length; i++)
            {
                // UVs map -0.5..0.5 onto 0..1 and come from the flat positions, before any
                // bending.
                uv[i] = new Vector2(vertices[i].x + 0.5f, vertices[i].y + 0.5f);
            }
            mesh.uv = uv;

            // A positive value bends every vertex directly (mode -1); zero or less leaves the grid
            // flat.
            if (radian > 0f)
            {
                mesh = BendMesh(mesh, radian, horizontal, vertical, 0f, -1);
            }

            return mesh;
        }

        /// <summary>
        /// Fills the given mesh, or a new one when none is passed, with a grid covering one corner
        /// rectangle of the unit square. The existing vertex and triangle arrays are reused when
        /// their lengths already match. Grid lines strictly inside the rectangle become rows and
        /// columns, and the rectangle's own edges form the outer rows and columns.
        /// </summary>
        public static Mesh CreateCornerMesh(Mesh mesh, int cornerMeshSquareNumber, float radius, Axis horizontal, Curvature vertical, Corner cornerPosition, float screenSizeX, float screenSizeY, float xyCoefficient)
        {
            if (mesh == null)
            {
                mesh = new Mesh();
                mesh.name = "BeldenixCornerMesh";
            }

            float cornerSizeX = 0;
            float cornerSizeY = 0;
            // Example: screenSizeX 0.1, screenSizeY 2 and xyCoefficient 1 give width 0.1 and
            // height 0.05; the same inputs with coefficient 0.5 take the else branch and give
            // width 0.1 and height 0.025.
            if (xyCoefficient >= 1f)
            {
                cornerSizeX = screenSizeX / xyCoefficient;
                cornerSizeY = screenSizeX / screenSizeY;
            }
            else
            {
                cornerSizeX = screenSizeX;
                cornerSizeY = screenSizeX / screenSizeY * xyCoefficient;
            }

            float startX = 0;
            float startY = 0;
            float endX = 1f;
            float endY = 1f;
            // Each branch anchors the rectangle to its corner of the -0.5..0.5 square; any other
            // value keeps the default range of 0 to 1.
            if (cornerPosition == Corner.TOP_LEFT)
            {
                startX = -0.5f;
                startY = 0.5f - cornerSizeY;
                endX = -0.5f + cornerSizeX;
                endY = 0.5f;
            }
            else if (cornerPosition == Corner.TOP_RIGHT)
            {
                startX = 0.5f - cornerSizeX;
                startY = 0.5f - cornerSizeY;
                endX = 0.5f;
                endY = 0.5f;
            }
            else if (cornerPosition == Corner.BOTTOM_RIGHT)
            {
                startX = 0.5f - cornerSizeX;
                startY = -0.5f;
                endX = 0.5f;
                endY = -0.5f + cornerSizeY;
            }
            else if (cornerPosition == Corner.BOTTOM_LEFT)
            {
                startX = -0.5f;
                startY = -0.5f;
                endX = -0.5f + cornerSizeX;
                endY = -0.5f + cornerSizeY;
            }

            // This counting pass must visit the same vertices, in the same order, as the filling
            // pass below, or the array sizes will not match. meshSizeX and meshSizeY count cells:
            // one, plus one for each interior grid line. Example: n 4 puts lines at -0.5, -0.25,
            // 0, 0.25 and 0.5; a left rectangle ending at -0.2 contains only -0.25, so meshSizeX
            // is 2 and each row has 3 vertices.
            int meshSizeX = 0;
            int meshSizeY = 0;
            int vertexCount = 0;
            meshSizeX++;
            meshSizeY++;
            vertexCount++;
            // Strict comparisons leave out grid lines that fall exactly on the rectangle's edges,
            // since those edges are added explicitly as start and end vertices.
            for (int w = 0; w <= cornerMeshSquareNumber; w++)
            {
                float valueX = (w - cornerMeshSquareNumber / 2f) / cornerMeshSquareNumber;
                if (valueX > startX && valueX < endX)
                {
                    meshSizeX++;
                    vertexCount++;
                }
            }
            vertexCount++;
            // Each interior row holds a left-edge vertex, the interior grid points and a
            // right-edge vertex.
            for (int h = 0; h <= cornerMeshSquareNumber; h++)
            {
                float valueY = (h - cornerMeshSquareNumber / 2f) / cornerMeshSquareNumber;
                if (valueY > startY && valueY < endY)
                {
                    meshSizeY++;
                    vertexCount++;
                }
                for (int w = 0; w <= cornerMeshSquareNumber; w++)
                {
                    float valueX = (w - cornerMeshSquareNumber / 2f) / cornerMeshSquareNumber;
                    if (valueX > startX && valueX < endX && valueY > startY && valueY < endY)
                    {
                        vertexCount++;
                    }
                }
                if (valueY > startY && valueY < endY)
                {
                    vertexCount++;
                }
            }
            vertexCount++;
            for (int w = 0; w <= cornerMeshSquareNumber; w++)
            {
                float valueX = (w - cornerMeshSquareNumber / 2f) / cornerMeshSquareNumber;
                if (valueX > startX && valueX < endX)
                {
                    vertexCount++;
                }
            }
            vertexCount++;

            // Cell count times six indices for two triangles each.
            int trianglesElementNum = meshSizeX * meshSizeY * 6;

            Vector3[] vertices = mesh.vertices;
            if (vertices.Length != vertexCount)
            {
                vertices = new Vector3[vertexCount];
                mesh.vertices = vertices;
            }
            int[] triangles = mesh.triangles;
            if (triangles.Length != trianglesElementNum)
            {
                triangles = new int[trianglesElementNum];
                mesh.triangles = triangles;
            }

            // Fill order runs bottom edge row, interior rows, top edge row, each with meshSizeX+1
            // vertices, which is the layout the triangle indexing below expects.
            int index = 0;
            vertices[index++] = new Vector3(startX, startY);
            for (int w = 0; w <= cornerMeshSquareNumber; w++)
            {
                float valueX = (w - cornerMeshSquareNumber / 2f) / cornerMeshSquareNumber;
                if (valueX > startX && valueX < endX)
                {
                    vertices[index++] = new Vector3(valueX, startY);
                }
            }
            vertices[index++] = new Vector3(endX, startY);
            for (int h = 0; h <= cornerMeshSquareNumber; h++)
            {
                float valueY = (h - cornerMeshSquareNumber / 2f) / cornerMeshSquareNumber;
                if (valueY > startY && valueY < endY)
                {
                    vertices[index++] = new Vector3(startX, valueY);
                }
                for (int w = 0; w <= cornerMeshSquareNumber; w++)
                {
                    float valueX = (w - cornerMeshSquareNumber / 2f) / cornerMeshSquareNumber;
                    if (valueX > startX && valueX < endX && valueY > startY && valueY < endY)
                    {
                        vertices[index++] = new Vector3(valueX, valueY);
                    }
                }
                if (valueY > startY && valueY < endY)
                {
                    vertices[index++] = new Vector3(endX, valueY);
                }
            }
            vertices[index++] = new Vector3(startX, endY);
            for (int w = 0; w <= cornerMeshSquareNumber; w++)
            {
                float valueX = (w - cornerMeshSquareNumber / 2f) / cornerMeshSquareNumber;
                if (valueX > startX && valueX < endX)
                {
                    vertices[index++] = new Vector3(valueX, endY);
                }
            }
            vertices[index++] = new Vector3(endX, endY);

            int triangleIndex = 0;
            int meshMakeIndex = 0;
            // Same pattern as CreateMesh, with meshSizeX+1 vertices per row.
            for (int i = 0; i < meshSizeY; i++)
            {
                for (int j = 0; j < meshSizeX; j++)
                {
                    triangles[triangleIndex] = meshMakeIndex;
                    triangles[triangleIndex + 3] = triangles[triangleIndex + 2] = meshMakeIndex + 1;
                    triangles[triangleIndex + 4] = triangles[triangleIndex + 1] = meshMakeIndex + meshSizeX + 1;
                    triangles[triangleIndex + 5] = meshMakeIndex + meshSizeX + 2;
                    triangleIndex += 6;
                    meshMakeIndex++;
                }
                meshMakeIndex++;
            }

            Vector2[] uv = mesh.uv;
            if (uv == null || uv.Length != vertices.Length)
            {
                uv = new Vector2[vertices.Length];
            }

            for (int i = 0; i < uv.Length; i++)
            {
                // UVs are normalised to the rectangle, so the whole texture spans the corner:
                // startX maps to u 0 and endX to u 1, and likewise for v.
                uv[i] = new Vector2((vertices[i].x - startX) / (endX - startX), (vertices[i].y - startY) / (endY - startY));
            }

            mesh.vertices = vertices;
            mesh.triangles = triangles;
            mesh.uv = uv;

            // Passing the grid count makes the edge vertices that fall between grid lines follow
            // the interpolated curve instead of being curved on their own.
            if (radius > 0f)
            {
                mesh = BendMesh(mesh, radius, horizontal, vertical, 0f, cornerMeshSquareNumber);
            }
            else
            {
                for (int i = 0; i < vertices.Length; i++)
                {
                    Vector3 previous = vertices[i];
                    vertices[i] = new Vector3(previous.x, previous.y, previous.z);
                }
                mesh.vertices = vertices;
            }
            // Bounds and normals are recalculated after positions change, so they reflect either
            // the bent or the flat shape.
            mesh.RecalculateBounds();
            mesh.RecalculateNormals();
            return mesh;
        }

        /// <returns>The code.</returns>
        /// <param name="lang">Lang.</param>
        internal static string GetLanguageCode(SystemLanguage lang)
        {
            // Maps a language to a short code, with zh-Hans and zh-Hant for the two Chinese
            // variants.
            switch (lang)
            {
                case SystemLanguage.Afrikaans:
                    {
                        return "af";
                    }
                case SystemLanguage.Arabic:
                    {
                        return "ar";
                    }
                case SystemLanguage.Basque:
                    {
                        return "eu";
                    }
                case SystemLanguage.Belarusian:
                    {
                        return "be";
                    }
                case SystemLanguage.Bulgarian:
                    {
                        return "bg";
                    }
                case SystemLanguage.Catalan:
                    {
                        return "ca";
                    }
                case SystemLanguage.Chinese:
                    {
                        return "zh";
                    }
                case SystemLanguage.ChineseSimplified:
                    {
                        return "zh-Hans";
                    }
                case SystemLanguage.ChineseTraditional:
                    {
                        return "zh-Hant";
                    }
                case SystemLanguage.Czech:
                    {
                        return "cs";
                    }
                case SystemLanguage.Danish:
                    {
                        return "da";
                    }
                case SystemLanguage.Dutch:
                    {
                        return "nl";
                    }
                case SystemLanguage.English:
                    {
                        return "en";
                    }
                case SystemLanguage.Estonian:
                    {
                        return "et";
                    }
                case SystemLanguage.Faroese:
                    {
                        return "fo";
                    }
                case SystemLanguage.Finnish:
                    {
                        return "fi";
                    }
                case SystemLanguage.French:
                    {
                        return "fr";
                    }
                case SystemLanguage.German:
                    {
                        return "de";
                    }
                case SystemLanguage.Greek:
                    {
                        return "el";
                    }
                case SystemLanguage.Hebrew:
                    {
                        return "he";
                    }
                case SystemLanguage.Hungarian:
                    {
                        return "hu";
                    }
                case SystemLanguage.Icelandic:
                    {
                        return "is";
                    }
                case SystemLanguage.Indonesian:
                    {
                        return "id";
                    }
                case SystemLanguage.Italian:
                    {
                        return "it";
                    }
                case SystemLanguage.Japanese:
                    {
                        return "ja";
                    }
                case SystemLanguage.Korean:
                    {
                        return "ko";
                    }
                case SystemLanguage.Latvian:
                    {
                        return "lv";
                    }
                case SystemLanguage.Lithuanian:
                    {
                        return "lt";
                    }
                case SystemLanguage.Norwegian:
                    {
                        return "no";
                    }
                case SystemLanguage.Polish:
                    {
                        return "pl";
                    }
                case SystemLanguage.Portuguese:
                    {
                        return "pt";
                    }
                case SystemLanguage.Romanian:
                    {
                        return "ro";
                    }
                case SystemLanguage.Russian:
                    {
                        return "ru";
                    }
                case SystemLanguage.SerboCroatian:
                    {
                        return "sh";
                    }
                case SystemLanguage.Slovak:
                    {
                        return "sk";
                    }
                case SystemLanguage.Slovenian:
                    {
                        return "sl";
                    }
                case SystemLanguage.Spanish:
                    {
                        return "es";
                    }
                case SystemLanguage.Swedish:
                    {
                        return "sv";
                    }
                case SystemLanguage.Thai:
                    {
                        return "th";
                    }
                case SystemLanguage.Turkish:
                    {
                        return "tr";
                    }
                case SystemLanguage.Ukrainian:
                    {
                        return "uk";
                    }
                case SystemLanguage.Vietnamese:
                    {
                        return "vi";
                    }
                default:
                    {
                        return null;
                    }
            }
        }
    }
}
