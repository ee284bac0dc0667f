// Stand-in for Unity's engine (UnityEngine): 2D joints and effectors keep the settings given them; the
// stand-in's physics has no collision response or constraints, so they move nothing.
namespace UnityEngine
{
    public class Joint2D : Behaviour
    {
        public Rigidbody2D connectedBody { get; set; }
    }

    public class AnchoredJoint2D : Joint2D
    {
        public Vector2 anchor { get; set; }
        public Vector2 connectedAnchor { get; set; }
        public bool autoConfigureConnectedAnchor { get; set; } = true;
    }

    public class HingeJoint2D : AnchoredJoint2D { }

    public class Effector2D : Behaviour
    {
        public int colliderMask { get; set; } = -1;
    }

    public class PlatformEffector2D : Effector2D { }
}
