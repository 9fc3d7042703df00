/*
 * Animates one layer of a flame. Modes 0 to 2 sway around a steadily growing yaw and deform a
 * private mesh copy each frame, moving vertices more toward the top. They also scroll the texture
 * and flicker the emission. Mode 3 instead plays a repeating rising-spark cycle. Start takes the
 * material and mesh copies, zeroes gloss and metallic, and keeps the original vertices; Update
 * always deforms from those, so offsets never pile up. OnDestroy releases both copies.
 */
using UnityEngine;

namespace WeaponAttributesMod
{
    public class YagluthEternalFlameAnimator : MonoBehaviour
    {
        public int m_layerMode = 0; // 0: Core, 1: Mid veil, 2: Outer sheath
        public Vector3 m_baseLocalPos = new Vector3(0f, 0.46f, 0f);
        /// <summary>
        /// Degrees per second added to m_accumYaw in every mode.
        /// </summary>
        public float m_rotSpeedY = 25f;
        public float m_phaseOffset = 0f;
        public Color m_baseEmission = new Color(0.85f, 0.2f, 0.65f, 1f);
        
        private Material m_instMat;
        private Mesh m_instMesh;
        /// <summary>
        /// m_baseVerts is the untouched snapshot; m_workVerts is a buffer of the same length,
        /// filled and uploaded each frame.
        /// </summary>
        private Vector3[] m_baseVerts;
        private Vector3[] m_workVerts;
        /// <summary>
        /// localRotation is set outright each frame rather than rotated, so the yaw is tracked here
        /// and kept below 360 by the modulo.
        /// </summary>
        private float m_accumYaw = 0f;

        void Start()
        {
            MeshRenderer mr = GetComponent<MeshRenderer>();
            if (mr != null && mr.material != null)
            {
                m_instMat = mr.material;
                
                if (m_instMat.HasProperty("_Glossiness"))
                {
                    m_instMat.SetFloat("_Glossiness", 0f);
                }
                if (m_instMat.HasProperty("_Metallic"))
                {
                    m_instMat.SetFloat("_Metallic", 0f);
                }
            }

            // The mesh is copied only for modes 0 to 2; mode 3 never deforms, so its mesh stays
            // unchanged.
            if (m_layerMode >= 0 && m_layerMode <= 2)
            {
                MeshFilter mf = GetComponent<MeshFilter>();
                if (mf != null && mf.mesh != null)
                {
                    m_instMesh = mf.mesh;
                    m_baseVerts = m_instMesh.vertices;
                    m_workVerts = new Vector3[m_baseVerts.Length];
                }
            }
        }

        void Update()
        {
            float dt = Time.deltaTime;
            // t gains 4.2 per second plus the per-instance offset and drives sway, licking and
            // glow in modes 0 to 2.
            float t = (Time.time * 4.2f) + m_phaseOffset;

            if (m_layerMode == 3) // 3: Rising Ember Spark
            {
                // Uses raw Time.time: cycle wraps about every 1.18 s (1/0.85), rising 0.16 then
                // snapping back, while stretch goes 0.7, 1.25 at mid-cycle, then 0.7.
                float cycle = (Time.time * 0.85f) % 1f;
                float upwardWobble = cycle * 0.16f;
                float stretchY = Mathf.Lerp(0.7f, 1.25f, Mathf.Sin(cycle * Mathf.PI));
                
                m_accumYaw = (m_accumYaw + (m_rotSpeedY * dt)) % 360f;

                transform.localPosition = new Vector3(m_baseLocalPos.x, m_baseLocalPos.y + upwardWobble, m_baseLocalPos.z);
                transform.localRotation = Quaternion.Euler(0f, m_accumYaw, 0f);
                transform.localScale = new Vector3(1f, stretchY, 1f);
            }
            else 
            {
                m_accumYaw = (m_accumYaw + (m_rotSpeedY * dt)) % 360f;
                // Pitch and roll each swing up to 3.5 degrees at different rates around the shared
                // yaw.
                float wobblePitch = Mathf.Sin(t * 1.15f) * 3.5f;
                float wobbleRoll = Mathf.Cos(t * 0.92f) * 3.5f;
                
                transform.localRotation = Quaternion.Euler(wobblePitch, m_accumYaw, wobbleRoll);

                // --- DYNAMIC VERTEX FLAME LICKING & FLICKERING ---
                if (m_instMesh != null && m_baseVerts != null)
                {
                    int vertCount = m_baseVerts.Length;
                    for (int i = 0; i < vertCount; i++)
                    {
                        Vector3 bv = m_baseVerts[i];
                        // Apex (higher y) lifts more than base to simulate heat rise.
                        float yFactor = Mathf.Clamp01(bv.y / 0.56f);
                        // A vertex at y 0.28 gives yFactor 0.5 and heat 0.25; at y 0.56 or above
                        // both are 1, and at y 0 or below both are 0, so the base does not move.
                        float yHeatMult = yFactor * yFactor;
                        
                        // Layered sine/cos wave pattern for organic, fiery curls.
                        float licking = (bv.y * 15f) - (t * 2.2f) + ((bv.x - bv.z) * 9f);
                        // Side offsets reach 0.022 times heat. Their phase depends on height and
                        // on x minus z, so nearby vertices curl differently and the pattern moves
                        // as t grows.
                        float xOffset = Mathf.Sin(licking) * 0.022f * yHeatMult;
                        float zOffset = Mathf.Cos(licking * 0.88f + 1.3f) * 0.022f * yHeatMult;
                        
                        // Subtle scaling upward movement pulse along major vertex planes
                        float yOffset = Mathf.Sin(t * 1.7f + ((bv.x + bv.z) * 12f)) * 0.028f * yFactor;
                        
                        // Each vertex is rebuilt from its base position, so only this frame's
                        // offsets apply.
                        m_workVerts[i] = new Vector3(
                            bv.x + xOffset,
                            bv.y + yOffset,
                            bv.z + zOffset
                        );
                    }
                    // Assigning the full array uploads the deformed positions to the mesh copy;
                    // m_workVerts is reused next frame.
                    m_instMesh.vertices = m_workVerts;
                }

                // --- UV TEXTURE SCROLLING & DYNAMIC GLOW ---
                if (m_instMat != null)
                {
                    // Layer 1 scrolls X the other way; Y speed grows with the layer: 0.48, 0.58
                    // and 0.68 for layers 0, 1 and 2.
                    float scrollX = (Time.time * (m_layerMode == 1 ? -0.16f : 0.18f)) % 1f;
                    float scrollY = (-Time.time * (0.48f + (m_layerMode * 0.1f))) % 1f;
                    m_instMat.mainTextureOffset = new Vector2(scrollX, scrollY);

                    // Highly responsive ethereal pink/magenta emission fluctuation simulating turbulent heat
                    float heatFlicker = 0.5f + (0.5f * Mathf.Sin(t * 2.1f + (Mathf.Cos(t * 3.3f))));
                    // heatFlicker stays within 0..1 and maps to 1.45 to 2.75 times m_baseEmission;
                    // 0.5 gives 2.1x.
                    float glowMult = Mathf.Lerp(1.45f, 2.75f, heatFlicker);
                    Color pinkHeat = m_baseEmission * glowMult;
                    
                    if (m_instMat.HasProperty("_EmissionColor"))
                    {
                        m_instMat.SetColor("_EmissionColor", pinkHeat);
                    }
                }
            }
        }

        void OnDestroy()
        {
            // mr.material and mf.mesh made this object's own copies, which Unity does not free with
            // the object.
            if (m_instMat != null)
            {
                Destroy(m_instMat);
            }
            if (m_instMesh != null)
            {
                Destroy(m_instMesh);
            }
        }
    }
}
