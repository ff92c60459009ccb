// Stand-in for SLZ's Marrow (Il2CppSLZ.Marrow and its Interaction, Pool, Utilities and Warehouse parts): hands, controllers,
// grips and entities as data holders. A hand holds one object; the host's grab puts the hand in the grip's InteractableHost._hands.
using Il2CppSLZ.Marrow.Interaction;
using Il2CppSLZ.Marrow.Pool;
using Il2CppSLZ.Marrow.Utilities;
using Il2CppSLZ.Marrow.Warehouse;
using UnityEngine;

namespace Il2CppSLZ.Marrow
{
    [Flags]
    public enum InteractionOptions { None = 0, AllowVelocity = 1, AllowRotation = 8 }

    public interface IGrippable { }

    public sealed class RigManager : MonoBehaviour { }
    public sealed class HandPose : UnityEngine.Object { }

    public sealed class Hand : MonoBehaviour
    {
        internal GameObject held;
        private InteractableHost host;

        // The host's grab: the hand takes hold of the object's grip.
        public void AttachObject(GameObject target)
        {
            DetachObject();
            var grip = target.GetComponentInChildren<Grip>(true) ?? throw new InvalidOperationException($"{target.name} has no grip.");
            host = grip.Host as InteractableHost;
            host?._hands.Add(this);
            held = grip.gameObject;
        }

        public void DetachObject()
        {
            host?._hands.Remove(this);
            host = null;
            held = null;
        }
    }

    // The controller's input of one frame, set by the host.
    public sealed class BaseController : MonoBehaviour
    {
        public float trigger;
        public bool thumbStickDown, bButtonDown;
        public float GetPrimaryInteractionButtonAxis() => trigger;
        public bool GetThumbStick() => thumbStickDown;
        public bool GetThumbStickDown() => thumbStickDown;
        public bool GetBButtonDown() => bButtonDown;
    }

    public sealed class InteractableHost : MarrowBehaviour, IGrippable
    {
        public Il2CppSystem.Collections.Generic.List<Hand> _hands = new();
        public MarrowBody _marrowBody;
        public MarrowEntity marrowEntity;
        public bool IsStatic;
        public bool IsAttached => _hands.Count > 0;
        public void ForceDetach(bool instant)
        {
            foreach (var hand in _hands.ToArray()) hand.DetachObject();
        }
    }

    public class Grip : MonoBehaviour
    {
        public IGrippable Host;
        public HandPose handPose;
        public AnimationCurve handleAmplifyCurve;
        public Collider[] gripColliders, additionalGripColliders;
        public Transform targetTransform;
        public Vector3 primaryMovementAxis, secondaryMovementAxis;
        public float priority, radius, defaultGripDistance, minBreakForce, maxBreakForce;
        public bool isThrowable;
        public InteractionOptions gripOptions;
        public MarrowEntity Entity { get; private set; }
        public void SetEntity(MarrowEntity entity) => Entity = entity;
    }

    public sealed class GenericGrip : Grip { }
}

namespace Il2CppSLZ.Marrow.Utilities
{
    public class MarrowBehaviour : MonoBehaviour { }
}

namespace Il2CppSLZ.Marrow.Interaction
{
    public sealed class MarrowJoint : MonoBehaviour { }

    public sealed class MarrowBody : MonoBehaviour
    {
        public Collider[] _colliders, _triggers;
        public Bounds _bounds;
        public Rigidbody Body { get; private set; }
        public MarrowEntity Entity { get; private set; }
        public void Validate(Rigidbody body, MarrowEntity entity) => (Body, Entity) = (body, entity);
    }

    public sealed class MarrowEntity : MonoBehaviour
    {
        public Poolee _poolee;
        public TagList _tags;
        public Vector3 _originalScale;
        public MarrowBody[] _bodies;
        public MarrowBody _anchorBody;
        public MarrowJoint[] _joints;
        public MarrowBehaviour[] _behaviours;
        public void ValidatePoseCache() { }
    }
}

namespace Il2CppSLZ.Marrow.Pool
{
    public sealed class Poolee : MonoBehaviour { }
}

namespace Il2CppSLZ.Marrow.Warehouse
{
    public sealed class TagList
    {
        public void UpdateCache(bool force) { }
    }
}
