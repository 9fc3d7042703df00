/*
 * Spins an object at m_rotSpeed degrees per second about its local axes, pulses its uniform scale
 * around 1, and can scroll the texture of its own material copy. Start picks a random phase so
 * identical orbs do not pulse together. The material is fetched only when m_scrollUV is already
 * set at Start, so setting it later scrolls nothing.
 */
using UnityEngine;

namespace WeaponAttributesMod
{
    public class ElderOrbVortexAnimator : MonoBehaviour
    {
        public Vector3 m_rotSpeed = new Vector3(30f, 60f, 20f);
        /// <summary>
        /// Amplitude of the pulse: with 0.05 the scale swings between 0.95 and 1.05.
        /// </summary>
        public float m_pulseScale = 0.05f;
        public float m_pulseSpeed = 3f;
        public bool m_scrollUV = false;
        public Vector2 m_uvSpeed = new Vector2(0.15f, 0.1f);
        
        private Material m_instMat;
        private float m_phaseOffset;

        void Start()
        {
            // 6.28 is about one full sine period (2*pi), so the random phase can land anywhere in
            // the pulse.
            m_phaseOffset = UnityEngine.Random.Range(0f, 6.28f);
            
            if (m_scrollUV)
            {
                MeshRenderer mr = GetComponent<MeshRenderer>();
                if (mr != null && mr.material != null)
                {
                    m_instMat = mr.material;
                }
            }
        }

        void Update()
        {
            float dt = Time.deltaTime;
            float t = Time.time + m_phaseOffset;

            // Scaling the Euler degrees by dt keeps the spin rate the same at any frame rate.
            transform.Rotate(m_rotSpeed * dt, Space.Self);

            float scale = 1f + Mathf.Sin(t * m_pulseSpeed) * m_pulseScale;
            transform.localScale = new Vector3(scale, scale, scale);

            if (m_scrollUV && m_instMat != null)
            {
                // % 1f keeps each offset below 1 in magnitude while the texture keeps repeating.
                Vector2 offset = new Vector2((t * m_uvSpeed.x) % 1f, (t * m_uvSpeed.y) % 1f);
                m_instMat.mainTextureOffset = offset;
            }
        }

        void OnDestroy()
        {
            // mr.material made this object's own copy, which Unity does not free with the object.
            if (m_instMat != null)
            {
                Destroy(m_instMat);
            }
        }
    }
}
