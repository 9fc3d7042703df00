/*
 * Animates a child object in one of three styles chosen by m_mode, and each frame rewrites its
 * local transform relative to m_baseLocalPos. Mode 0 spins slowly, bobs and scrolls the texture of
 * the material copy taken in Start. Mode 1 squashes and stretches while it spins, and mode 2 runs
 * a repeating rise-and-stretch cycle. The material copy exists only if Start found a renderer, and
 * OnDestroy releases it.
 */
using UnityEngine;

namespace WeaponAttributesMod
{
    public class BonemassAcidBubbler : MonoBehaviour
    {
        /// <summary>
        /// Update acts on 0, 1 or 2; any other value leaves the transform as it is.
        /// </summary>
        public int m_mode = 0;
        public Vector3 m_baseLocalPos = new Vector3(0f, 0.885f, 0f);
        /// <summary>
        /// Added to Time.time so instances do not move in step; in mode 1 a value above 1 also
        /// reverses the spin. Mode 2 ignores it.
        /// </summary>
        public float m_phaseOffset = 0f;
        private Material m_instMat;

        void Start()
        {
            MeshRenderer mr = GetComponent<MeshRenderer>();
            if (mr != null && mr.material != null)
            {
                m_instMat = mr.material;
            }
        }

        void Update()
        {
            float dt = Time.deltaTime;
            float t = Time.time + m_phaseOffset;

            if (m_mode == 0)
            {
                transform.Rotate(0f, 14f * dt, 0f, Space.Self);
                float yBob = Mathf.Sin(t * 2.2f) * 0.006f;
                transform.localPosition = new Vector3(m_baseLocalPos.x, m_baseLocalPos.y + yBob, m_baseLocalPos.z);
                if (m_instMat != null)
                {
                    m_instMat.mainTextureOffset = new Vector2((t * 0.09f) % 1f, (Mathf.Sin(t * 0.6f) * 0.12f) % 1f);
                }
            }
            else if (m_mode == 1)
            {
                float wave = Mathf.Sin(t * 3.6f);
                float wobble = Mathf.Cos(t * 2.3f);
                // sx shrinks as sy grows: wave 1 and wobble 0 give sy 1.24 and sx 0.94, and wave
                // -1 and wobble -1 give sy 0.68 and sx 1.06.
                float sy = 1f + (wave * 0.24f) + (wobble * 0.08f);
                float sx = 1f - (wave * 0.06f);
                transform.localScale = new Vector3(sx, Mathf.Max(0.55f, sy), sx);
                transform.Rotate(0f, (m_phaseOffset > 1f ? -12f : 12f) * dt, 0f, Space.Self);
                transform.localPosition = new Vector3(m_baseLocalPos.x, m_baseLocalPos.y + (wave * 0.01f), m_baseLocalPos.z);
            }
            else if (m_mode == 2)
            {
                // bubbleCycle climbs from 0 to 1 about every 1.33 s (1/0.75) and then wraps, so
                // the object rises 0.11 and snaps back down.
                float bubbleCycle = (Time.time * 0.75f) % 1f;
                float upwardWobble = bubbleCycle * 0.11f;
                float pop = Mathf.Sin(bubbleCycle * Mathf.PI);
                // sin(pi*c) is 0 at both ends of the cycle and 1 in the middle, so the height goes
                // 0.65, then 1.18 at c = 0.5, then 0.65 again, matching the snap-back.
                float stretchY = Mathf.Lerp(0.65f, 1.18f, pop);
                transform.localPosition = new Vector3(m_baseLocalPos.x, m_baseLocalPos.y + upwardWobble, m_baseLocalPos.z);
                transform.localScale = new Vector3(1f, stretchY, 1f);
                transform.Rotate(0f, 38f * dt, 0f, Space.Self);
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
