/*
 * Makes a crystal pulse. It bobs slightly around m_baseLocalPos, stretches its Y scale, drives the
 * emission of its own material copy between 1.35 and 3.1 times m_baseEmission, and scrolls the
 * texture slowly. Bob, stretch and glow all read one phase t, so the brightest glow comes with the
 * tallest stretch.
 */
using UnityEngine;

namespace WeaponAttributesMod
{
    public class ModerCrystalPulseAnimator : MonoBehaviour
    {
        public Vector3 m_baseLocalPos = new Vector3(0f, 0.5f, 0f);
        public float m_phaseOffset = 0f;
        public Color m_baseEmission = new Color(0.15f, 0.85f, 1f, 1f);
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
            // t advances 2.2 radians per second, so one pulse takes about 2.86 s (2*pi/2.2).
            float t = (Time.time * 2.2f) + m_phaseOffset;
            
            float pulseFactor = (Mathf.Sin(t) * 0.5f) + 0.5f; // 0..1
            float slowForm = 1f + (Mathf.Sin(t) * 0.025f);
            float bob = Mathf.Sin(t * 0.8f) * 0.008f;

            transform.localPosition = new Vector3(m_baseLocalPos.x, m_baseLocalPos.y + bob, m_baseLocalPos.z);
            transform.localScale = new Vector3(1f, slowForm, 1f);

            if (m_instMat != null)
            {
                // pulseFactor 0 gives 1.35x, 1 gives 3.1x, and 0.5 gives 2.225x; Color times float
                // scales all four channels.
                float emissionMult = Mathf.Lerp(1.35f, 3.1f, pulseFactor);
                Color cyanPulse = m_baseEmission * emissionMult;
                if (m_instMat.HasProperty("_EmissionColor"))
                {
                    m_instMat.SetColor("_EmissionColor", cyanPulse);
                }
                // Uses Time.time without m_phaseOffset, so every crystal scrolls its texture in
                // step.
                m_instMat.mainTextureOffset = new Vector2((Time.time * 0.04f) % 1f, (Time.time * 0.06f) % 1f);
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
