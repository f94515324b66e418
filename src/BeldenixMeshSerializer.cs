/*
 * Stores a mesh's UVs, vertices and triangles in hidden serialized fields. On Awake, in edit mode
 * as well, it builds a new Mesh from those fields for the MeshFilter; an object with no stored
 * data captures its shared mesh instead.
 */
using UnityEngine;

namespace Beldenix {
	[ExecuteInEditMode]
	public class BeldenixMeshSerializer : MonoBehaviour
	{
		[HideInInspector, SerializeField] Vector2[] uv;
		[HideInInspector, SerializeField] Vector3[] vertices;
		[HideInInspector, SerializeField] int[] triangles;
		[HideInInspector, SerializeField] bool serialized;
		
		void Awake () {
			if (serialized) {
				GetComponent<MeshFilter>().mesh = DeserializeMesh();
			} else if (vertices == null) {
				SerializeMesh();
			}
		}

		public void SerializeMesh(){
			var mesh = GetComponent<MeshFilter>().sharedMesh;
			uv = mesh.uv;
			vertices = mesh.vertices;
			triangles = mesh.triangles;

			serialized = true;
		}

		Mesh DeserializeMesh () {
			var mesh = new Mesh();
			mesh.name = "BeldenixMesh";       
			// load vertex positions as another serialized Vector3 array
			mesh.vertices = vertices;

			// deserialize a triangle indices array        
			mesh.triangles = triangles;

			// finally load UV data
			mesh.uv = uv;

			// Normals and bounds are not stored, so they are recomputed.
			mesh.RecalculateNormals();
			mesh.RecalculateBounds();

			return mesh;
		}
	}
}
