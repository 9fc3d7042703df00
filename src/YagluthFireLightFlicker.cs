/*
 * Flickers a Light each frame: three summed waves set its intensity between 1.35 and 2.35, and a
 * separate slower wave blends its colour between two fixed tints. It does nothing while m_light is
 * unset.
 */
using UnityEngine;

namespace WeaponAttributesMod
{
    // Light-only throb for Yagluth's eternal flame (multiple stacked layers).
    public class YagluthFireLightFlicker : MonoBehaviour
    {
        public Light m_light;

        void Update()
        {
            if (m_light == null) return;

            float phase = Time.time * 6.5f;
            float flicker =
                Mathf.Sin(phase) * 0.50f +
                Mathf.Cos(phase * 1.73f) * 0.35f +
                Mathf.Sin(phase * 2.91f) * 0.15f;

            // The weights 0.50, 0.35 and 0.15 sum to 1, so flicker stays within -1..1 and maps to
            // 0..1 for Lerp; flicker 0 gives 1.85.
            m_light.intensity = Mathf.Lerp(1.35f, 2.35f, (flicker * 0.5f) + 0.5f);
            m_light.color = Color.Lerp(
                new Color(0.76f, 0.14f, 0.88f, 1f),
                new Color(1f, 0.32f, 0.52f, 1f),
                (Mathf.Sin(Time.time * 3.2f) * 0.5f) + 0.5f
            );
        }
    }
}
