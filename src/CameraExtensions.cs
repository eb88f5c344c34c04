/*
 * Geometry helpers for a camera. One extracts its six frustum planes from the combined projection
 * and view matrices. The other sizes the visible area at a given distance.
 */
using UnityEngine;

public static class CameraExtensions
{
    public static void CalculateFrustumPlanes( this Camera camera, Plane[] planes )
    {
        // Projection times view maps world points to clip space. The order matters for the row
        // sums that follow.
        Matrix4x4 viewProjection = camera.projectionMatrix * camera.worldToCameraMatrix;
        
        // Each plane is the fourth row plus or minus row one, two or three. This gives left,
        // right, bottom, top, near and far, in that order, with normals pointing into the frustum.
        // planes must hold at least six entries.
        planes[0].normal = new Vector3( viewProjection.m30 + viewProjection.m00, viewProjection.m31 + viewProjection.m01, viewProjection.m32 + viewProjection.m02 );
        planes[0].distance = viewProjection.m33 + viewProjection.m03;
        
        planes[1].normal = new Vector3( viewProjection.m30 - viewProjection.m00, viewProjection.m31 - viewProjection.m01, viewProjection.m32 - viewProjection.m02 );
        planes[1].distance = viewProjection.m33 - viewProjection.m03;
        
        planes[2].normal = new Vector3( viewProjection.m30 + viewProjection.m10, viewProjection.m31 + viewProjection.m11, viewProjection.m32 + viewProjection.m12 );
        planes[2].distance = viewProjection.m33 + viewProjection.m13;
        
        planes[3].normal = new Vector3( viewProjection.m30 - viewProjection.m10, viewProjection.m31 - viewProjection.m11, viewProjection.m32 - viewProjection.m12 );
        planes[3].distance = viewProjection.m33 - viewProjection.m13;
        
        planes[4].normal = new Vector3( viewProjection.m30 + viewProjection.m20, viewProjection.m31 + viewProjection.m21, viewProjection.m32 + viewProjection.m22 );
        planes[4].distance = viewProjection.m33 + viewProjection.m23;
        
        planes[5].normal = new Vector3( viewProjection.m30 - viewProjection.m20, viewProjection.m31 - viewProjection.m21, viewProjection.m32 - viewProjection.m22 );
        planes[5].distance = viewProjection.m33 - viewProjection.m23;
        
        // Dividing normal and distance by the normal's length makes distance a true signed
        // distance in world units.
        for( uint planeIndex = 0; planeIndex < 6; planeIndex++ )
        {
            float magnitude = planes[planeIndex].normal.magnitude;
            
            planes[planeIndex].normal /= magnitude;
            planes[planeIndex].distance /= magnitude;
        }
    }
    
    public static Vector2 GetViewSizeAtDistance( this Camera camera, float distance )
    {
        // Uses the vertical field of view. Example: 60° at distance 10 gives a height of 2·10·tan
        // 30° ≈ 11.55. At 16:9 the width is ≈ 20.53.
        float height = 2.0f * distance * Mathf.Tan( camera.fieldOfView * 0.5f * Mathf.Deg2Rad );
        float width = height * camera.aspect;
        return new Vector2( width, height );
    }
}
