// Stand-in of Unity's 3D and 2D physics settings and physics material assets (UnityEngine), kept in memory with Unity's defaults.
namespace UnityEngine
{
    public static partial class Physics
    {
        private static readonly bool[,] Ignored = new bool[32, 32];

        public static Vector3 gravity { get; set; } = new Vector3(0f, -9.81f, 0f);
        public static float bounceThreshold { get; set; } = 2f;
        public static float defaultContactOffset { get; set; } = 0.01f;
        public static int defaultSolverIterations { get; set; } = 6;
        public static int defaultSolverVelocityIterations { get; set; } = 1;
        public static float sleepThreshold { get; set; } = 0.005f;
        public static bool queriesHitBackfaces { get; set; }
        public static bool queriesHitTriggers { get; set; } = true;
        public static bool autoSimulation { get; set; } = true;
        public static bool autoSyncTransforms { get; set; }

        /// <summary>
        /// The setting is only stored, in both orders, for GetIgnoreLayerCollision to read back;
        /// nothing here computes collisions, unlike Unity, where it stops contacts between the two
        /// layers.
        /// </summary>
        public static void IgnoreLayerCollision(int layer1, int layer2, bool ignore = true)
        {
            Ignored[layer1, layer2] = ignore;
            Ignored[layer2, layer1] = ignore;
        }

        public static bool GetIgnoreLayerCollision(int layer1, int layer2) => Ignored[layer1, layer2];
    }

    public static partial class Physics2D
    {
        private static readonly bool[,] Ignored = new bool[32, 32];

        public static Vector2 gravity { get; set; } = new Vector2(0f, -9.81f);
        public static int velocityIterations { get; set; } = 8;
        public static int positionIterations { get; set; } = 3;
        public static float velocityThreshold { get; set; } = 1f;
        public static float maxLinearCorrection { get; set; } = 0.2f;
        public static float maxAngularCorrection { get; set; } = 8f;
        public static float maxTranslationSpeed { get; set; } = 100f;
        public static float maxRotationSpeed { get; set; } = 360f;
        public static float defaultContactOffset { get; set; } = 0.01f;
        public static bool queriesHitTriggers { get; set; } = true;
        public static bool queriesStartInColliders { get; set; } = true;
        public static bool callbacksOnDisable { get; set; } = true;
        public static bool reuseCollisionCallbacks { get; set; } = true;
        public static bool autoSyncTransforms { get; set; }
        public static bool autoSimulation { get; set; } = true;

        /// <summary>
        /// As in the 3D version, the pair is only stored for reading back.
        /// </summary>
        public static void IgnoreLayerCollision(int layer1, int layer2, bool ignore = true)
        {
            Ignored[layer1, layer2] = ignore;
            Ignored[layer2, layer1] = ignore;
        }

        public static bool GetIgnoreLayerCollision(int layer1, int layer2) => Ignored[layer1, layer2];
    }

    public enum PhysicMaterialCombine { Average = 0, Multiply = 1, Minimum = 2, Maximum = 3 }

    public partial class PhysicMaterial : Object
    {
        public float dynamicFriction { get; set; } = 0.6f;
        public float staticFriction { get; set; } = 0.6f;
        public float bounciness { get; set; }
        public PhysicMaterialCombine frictionCombine { get; set; }
        public PhysicMaterialCombine bounceCombine { get; set; }

        public PhysicMaterial() { }

        public PhysicMaterial(string name) { this.name = name; }
    }

    public partial class PhysicsMaterial2D : Object
    {
        public float friction { get; set; } = 0.4f;
        public float bounciness { get; set; }

        public PhysicsMaterial2D() { }

        public PhysicsMaterial2D(string name) { this.name = name; }
    }
}
