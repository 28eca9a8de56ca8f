/*
 * Lists the kinds of collision shape, each passed to the CollisionShape base constructor by its
 * shape class.
 */
namespace FenmeNia.Entities.CollisionShapes
{
    public enum CollisionShapeType
    {
        Sphere,
        Box,
        Mesh,
        Plane,
        Capsule,
        Frustum
    }
}
