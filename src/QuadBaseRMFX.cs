/*
 * Base for quad effects, supplying a unit square mesh in the XZ plane that is built once and
 * shared by all instances through a static field.
 */
using UnityEngine;

[RequireComponent( typeof( MeshRenderer ) )]
[RequireComponent( typeof( MeshFilter ) )]
public abstract class QuadBaseRMFX : TechEffectRMFX
{
	static private Mesh quadmesh = null;

	protected Mesh BuildQuadrangleMesh()
	{
		if (quadmesh != null)
		{
			return quadmesh;
		}

		quadmesh = new Mesh();

		Vector3[] verticesArray = new Vector3[4];

		// Corners span -0.5..0.5, centering the quad on the origin with side 1; each UV maps its
		// corner to the matching texture corner.
		verticesArray[0] = new Vector3( 0.5f, 0.0f, 0.5f );
		verticesArray[1] = new Vector3( 0.5f, 0.0f, -0.5f );
		verticesArray[2] = new Vector3( -0.5f, 0.0f, 0.5f );
		verticesArray[3] = new Vector3( -0.5f, 0.0f, -0.5f );

		Vector2[] UVArray = new Vector2[4];

		UVArray[0] = new Vector2( 1.0f, 1.0f );
		UVArray[1] = new Vector2( 1.0f, 0.0f );
		UVArray[2] = new Vector2( 0.0f, 1.0f );
		UVArray[3] = new Vector2( 0.0f, 0.0f );

		int[] trianglesList = new int[6];

		// Two triangles, 0-1-2 and 2-1-3, wound so the front face points up along +Y.
		trianglesList[0] = 0;
		trianglesList[1] = 1;
		trianglesList[2] = 2;
		trianglesList[3] = 2;
		trianglesList[4] = 1;
		trianglesList[5] = 3;

		quadmesh.vertices = verticesArray;
		quadmesh.uv = UVArray;
		quadmesh.triangles = trianglesList;
		quadmesh.RecalculateNormals();

		return quadmesh;
	}

}
