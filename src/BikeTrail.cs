/*
 * Lays a strip mesh on the track wherever the wheel touches it, like a tyre mark. Start builds
 * every vertex once, two per track height sample, and leaves the triangle list empty. Update
 * sphere-casts under the wheel each frame. On a hit over an unmarked sample it appends one quad's
 * six indices and re-uploads the mesh, so marks only accumulate and each quad is added at most
 * once.
 */
using UnityEngine;
using System.Collections.Generic;

public class BikeTrail : MonoBehaviour {

    public Transform wheel;
    public Material material;
    public float wheelRadius = 1.1f;
    public float wheelWidth = 1.0f;
    public LayerMask collisionMask = ~0;

    TrackMesh trackMesh;
    bool wasColliding = false;

    GameObject trailGameObject;
    Mesh mesh;
    Vector3[] vertices;
    bool[] isQuadCreated;
    List<int> indices;

    void Start() {
        trackMesh = FindObjectOfType<Level>().GetComponentInChildren<TrackMesh>();
        // Start returns at this point if no track mesh was found.
        if (trackMesh == null) return;

        float hWheelWidth = wheelWidth * 0.5f;

        List<Vector2> uvs = new List<Vector2>(trackMesh.hmap.heightData.Length * 2);
        List<Vector3> vertices = new List<Vector3>(trackMesh.hmap.heightData.Length * 2);
        for (int i = 0; i < trackMesh.hmap.heightData.Length; i++) {
            float height = trackMesh.GetHeight(i);
            // Each sample gets a vertex pair across the wheel width, lifted 0.1 above the track
            // height so the strip sits over the surface; pair i takes indices 2i and 2i+1.
            vertices.Add(new Vector3(i * trackMesh.scale.x, height + 0.1f, transform.position.z - hWheelWidth));
            vertices.Add(new Vector3(i * trackMesh.scale.x, height + 0.1f, transform.position.z + hWheelWidth));
            // PingPong of an integer alternates 0, 1, 0, 1, so the texture is mirrored on each
            // successive quad.
            float u = Mathf.PingPong(i, 1.0f);
            uvs.Add(new Vector2(u, 0.0f));
            uvs.Add(new Vector2(u, 1.0f));
        }
        this.vertices = vertices.ToArray();

        isQuadCreated = new bool[trackMesh.hmap.heightData.Length];
        indices = new List<int>(trackMesh.hmap.heightData.Length * 6);

        trailGameObject = new GameObject("Trail");
        mesh = new Mesh();
        mesh.MarkDynamic();
        mesh.vertices = this.vertices;
        mesh.uv = uvs.ToArray();
        mesh.triangles = new int[0];
        mesh.RecalculateNormals();
        mesh.RecalculateBounds();

        MeshRenderer renderer = trailGameObject.AddComponent<MeshRenderer>();
        renderer.sharedMaterial = material;
        MeshFilter filter = trailGameObject.AddComponent<MeshFilter>();
        filter.mesh = mesh;
    }

    void Update() {
        if (trackMesh == null) return;

        RaycastHit hit;
        // The sweep starts one radius above the wheel and travels two radii down, covering from a
        // radius above to a radius below its position.
        bool isColliding = Physics.SphereCast(wheel.position + Vector3.up * wheelRadius, wheelRadius,
            Vector3.down, out hit, wheelRadius * 2.0f, collisionMask);

        // Example with scale.x 1: a hit at x 5.2 rounds to 5, giving quad 4 over vertices 8 to 11.
        // The upper bound keeps firstVertex + 3 within the last vertex pair.
        int i = Mathf.RoundToInt(hit.point.x / trackMesh.scale.x) - 1;
        if (isColliding && i >= 0 && i < isQuadCreated.Length - 1 && !isQuadCreated[i]) {
            int firstVertex = i * 2;
            indices.Add(firstVertex);
            indices.Add(firstVertex + 1);
            indices.Add(firstVertex + 2);
            indices.Add(firstVertex + 2);
            indices.Add(firstVertex + 1);
            indices.Add(firstVertex + 3);
            mesh.triangles = indices.ToArray();
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();
            mesh.UploadMeshData(false);
            isQuadCreated[i] = true;
        }
    }
}
