/*
 * Drives a pool visual and a droplet emitter for a summon sequence. Begin snaps the object to the
 * ground under its parent (or itself), tilts it to the surface, collapses the pool and clears
 * particles. Evaluate is then called repeatedly with a pool scale, a droplet rate and a time value
 * to size, wobble and spin the pool and feed the emitter. End hides the pool and clears particles,
 * and Evaluate does nothing before Begin or after End.
 */
using UnityEngine;

namespace MahoragaLC.Effects
{
    public class MahoragaSummonEffect : MonoBehaviour
    {
        public Transform poolTransform;
        public MeshRenderer poolRenderer;
        public ParticleSystem droplets;
        /// <summary>
        /// Starts at -1 so the first UpdateDroplets call with any rate at or above zero differs by
        /// more than 0.01 and writes the emission rate.
        /// </summary>
        private float _lastRate = -1f;
        private float _baseRadius = 2.7f;
        private const float GroundLift = 0.018f;
        private const float PoolSpinDegPerSecond = 18f;

        private bool _active;
        private bool _dropletsPlaying;
        /// <summary>
        /// Begin resets this to 0, so the first Evaluate spins by the whole time passed, e.g. time
        /// 0.5 turns the pool 9 degrees.
        /// </summary>
        private float _lastTime;

        private void Awake()
        {
            ResolveReferences();
            SetPoolVisible(false);
        }

        private void ResolveReferences()
        {
            if (poolTransform == null)
                poolTransform = transform.Find("ShadowPool");
            if (poolRenderer == null && poolTransform != null)
                poolRenderer = poolTransform.GetComponent<MeshRenderer>();

            if (droplets == null)
            {
                var d = transform.Find("Droplets");
                if (d != null) droplets = d.GetComponent<ParticleSystem>();
            }
        }

        public void Begin(float poolRadius)
        {
            ResolveReferences();
            // Radius is floored at 0.5, so a zero or negative request still gives a visible pool.
            _baseRadius = Mathf.Max(0.5f, poolRadius);
            _active = true;
            _lastRate = -1f;
            _lastTime = 0f;

            if (droplets != null) droplets.Stop(false, ParticleSystemStopBehavior.StopEmittingAndClear);
            _dropletsPlaying = false;

            Transform holder = transform.parent != null ? transform.parent : transform;

            Vector3 up = Vector3.up;
            Vector3 groundPoint = holder.position;
            var round = StartOfRound.Instance;
            // The ray starts 0.8 above the holder and reaches 3.5, so ground up to 2.7 below the
            // holder is found; otherwise the holder's own position and world up are kept.
            if (round != null && Physics.Raycast(
                    holder.position + Vector3.up * 0.8f, Vector3.down,
                    out RaycastHit hit, 3.5f,
                    round.collidersAndRoomMaskAndDefault,
                    QueryTriggerInteraction.Ignore))
            {
                groundPoint = hit.point;
                // Only fairly flat surfaces (normal.y of 0.6 or more, about 53 degrees of slope at
                // most) tilt the pool; steeper hits keep world up but still use the hit point.
                if (hit.normal.y >= 0.6f) up = hit.normal;
            }

            // Yaw follows the holder's heading plus a fixed offset and is applied first, then
            // tilted onto the surface normal.
            Quaternion rot = Quaternion.FromToRotation(Vector3.up, up)
                             * Quaternion.Euler(0f, holder.eulerAngles.y + 37f, 0f);
            transform.SetPositionAndRotation(groundPoint + up * GroundLift, rot);

            if (poolTransform != null)
            {
                poolTransform.localRotation = Quaternion.identity;
                // Near-zero width keeps the pool collapsed until Evaluate scales it.
                poolTransform.localScale = new Vector3(0.001f, 1f, 0.001f);
            }
            SetPoolVisible(false);
        }

        public void Evaluate(float poolScale, float dropletRate, float time)
        {
            if (!_active) return;

            // A time value that goes backwards gives zero delta, so the pool never spins in
            // reverse.
            float delta = Mathf.Max(0f, time - _lastTime);
            _lastTime = time;

            if (poolTransform != null)
            {
                bool show = poolScale > 0.002f;
                SetPoolVisible(show);
                if (show)
                {
                    // The two sines keep wobble between 0.945 and 1.055; with base radius 2 and
                    // scale 0.5 the radius swings between about 0.945 and 1.055.
                    float wobble = 1f
                                   + 0.035f * Mathf.Sin(time * 3.1f)
                                   + 0.020f * Mathf.Sin(time * 7.3f + 1.2f);
                    float r = _baseRadius * poolScale * wobble;
                    poolTransform.localScale = new Vector3(r, 1f, r);
                    poolTransform.Rotate(0f, PoolSpinDegPerSecond * delta, 0f, Space.Self);
                }
            }

            UpdateDroplets(dropletRate);
        }

        private void UpdateDroplets(float rate)
        {
            if (droplets == null) return;

            // The emission rate is written only when it moves by more than 0.01, so small jitter
            // does not touch the particle module every call.
            if (Mathf.Abs(rate - _lastRate) > 0.01f)
            {
                _lastRate = rate;
                var em = droplets.emission;
                em.rateOverTime = rate;
            }

            // Rates at or below 0.01 count as off: playback starts once when the rate rises above
            // that and stops once when it falls back.
            if (rate > 0.01f && !_dropletsPlaying)
            {
                droplets.Play();
                _dropletsPlaying = true;
            }
            else if (rate <= 0.01f && _dropletsPlaying)
            {
                // StopEmitting lets live droplets finish, unlike Begin and End, which clear them
                // at once.
                droplets.Stop(false, ParticleSystemStopBehavior.StopEmitting);
                _dropletsPlaying = false;
            }
        }

        public void End()
        {
            _active = false;
            SetPoolVisible(false);
            if (droplets != null) droplets.Stop(false, ParticleSystemStopBehavior.StopEmittingAndClear);
            _dropletsPlaying = false;
        }

        private void SetPoolVisible(bool visible)
        {
            // The renderer is written only when the state changes.
            if (poolRenderer != null && poolRenderer.enabled != visible)
                poolRenderer.enabled = visible;
        }
    }
}
