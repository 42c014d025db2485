// Stand-in for the ParticleSystem modules 014 prefab-fx-unused-velocity reads and writes: the
// velocity-over-lifetime module (x, y, z curves), the main module's start lifetime and
// MinMaxCurve, kept as managed state on the system (Unity keeps it natively; the *_Injected
// methods are its native accessors).
namespace UnityEngine
{
    public enum ParticleSystemCurveMode { Constant = 0, Curve = 1, TwoCurves = 2, TwoConstants = 3 }

    public partial class ParticleSystem : Component
    {
        internal MinMaxCurve velocityX, velocityY, velocityZ, lifetime = new MinMaxCurve(5f);
        public VelocityOverLifetimeModule velocityOverLifetime => new VelocityOverLifetimeModule(this);
        public MainModule main => new MainModule(this);

        public partial struct MinMaxCurve
        {
            private ParticleSystemCurveMode m_Mode;
            private float m_ConstantMin, m_ConstantMax;
            public MinMaxCurve(float constant) { m_Mode = ParticleSystemCurveMode.Constant; m_ConstantMin = m_ConstantMax = constant; }
            public MinMaxCurve(float min, float max) { m_Mode = ParticleSystemCurveMode.TwoConstants; m_ConstantMin = min; m_ConstantMax = max; }
            /// <summary>
            /// The mode can be set to Curve or TwoCurves, but unlike Unity's MinMaxCurve this one
            /// holds no curves, only the two constants.
            /// </summary>
            public ParticleSystemCurveMode mode { get => m_Mode; set => m_Mode = value; }
            public float constant { get => m_ConstantMax; set => m_ConstantMax = value; }
            public float constantMin { get => m_ConstantMin; set => m_ConstantMin = value; }
            public float constantMax { get => m_ConstantMax; set => m_ConstantMax = value; }
        }

        public partial struct VelocityOverLifetimeModule
        {
            internal ParticleSystem m_ParticleSystem;
            internal VelocityOverLifetimeModule(ParticleSystem system) { m_ParticleSystem = system; }
            public MinMaxCurve x { get { get_x_Injected(ref this, out MinMaxCurve r); return r; } set => m_ParticleSystem.velocityX = value; }
            public MinMaxCurve y { get { get_y_Injected(ref this, out MinMaxCurve r); return r; } set => m_ParticleSystem.velocityY = value; }
            public MinMaxCurve z { get { get_z_Injected(ref this, out MinMaxCurve r); return r; } set => m_ParticleSystem.velocityZ = value; }
            private static void get_x_Injected(ref VelocityOverLifetimeModule self, out MinMaxCurve ret) { ret = self.m_ParticleSystem.velocityX; }
            private static void get_y_Injected(ref VelocityOverLifetimeModule self, out MinMaxCurve ret) { ret = self.m_ParticleSystem.velocityY; }
            private static void get_z_Injected(ref VelocityOverLifetimeModule self, out MinMaxCurve ret) { ret = self.m_ParticleSystem.velocityZ; }
        }

        public partial struct MainModule
        {
            internal ParticleSystem m_ParticleSystem;
            internal MainModule(ParticleSystem system) { m_ParticleSystem = system; }
            public MinMaxCurve startLifetime { get { get_startLifetime_Injected(ref this, out MinMaxCurve r); return r; } set => m_ParticleSystem.lifetime = value; }
            private static void get_startLifetime_Injected(ref MainModule self, out MinMaxCurve ret) { ret = self.m_ParticleSystem.lifetime; }
        }
    }
}
