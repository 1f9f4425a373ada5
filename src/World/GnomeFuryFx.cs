/*
 * Plays the visual bursts and sounds for a gnome changing stage, and builds the larger gnome
 * stages in the background. The static Step checks the camera distance, lets Grow or Shrink spawn
 * rings and sparks through GnomeLevelFx.Instance, and adds a sound only at a closer range.
 * LateUpdate waits a few seconds after gnomes first exist, then prewarms stages 2 and 3 in
 * VoxelLibrary, one per frame. Errors from both paths go to one throttled log that the whole class
 * shares.
 */
using System;
using Gnomes.Net;
using Gnomes.UI;
using UnityEngine;

namespace Gnomes.World {
    // Os efeitos de quando o gnomo cresce ou encolhe.
    [DefaultExecutionOrder(655)]
    internal class GnomeFuryFx : MonoBehaviour {
        /// <summary>
        /// Beyond 45 m nothing plays. Between 34 m and 45 m the effects play with no sound.
        /// </summary>
        private const float FxDistance = 45f;
        private const float SoundDistance = 34f;
        private const float PrewarmDelay = 3f;

        private static readonly Color Fury = new Color(1f, 0.42f, 0.16f, 1f);
        private static readonly Color Ember = new Color(1f, 0.79f, 0.4f, 1f);
        private static readonly Color Dust = new Color(0.68f, 0.58f, 0.44f, 1f);
        private const string GrowSoundId = "UPGRADE_UI_VALIDATION";
        private const string ShrinkSoundId = "UPGRADE_UI_SHOW";

        /// <summary>
        /// up chooses growing or shrinking. last marks the final step, which gets more sparks, an
        /// extra ring and a louder sound, or for shrinking the only sound.
        /// </summary>
        public static void Step(GnomeEntity gnome, int stage, bool up, bool last) {
            GnomeLevelFx fx = GnomeLevelFx.Instance;
            if (gnome == null || fx == null) {
                return;
            }
            try {
                Vector3 feet = gnome.transform.position;
                Camera camera = GnomeCamera.Get();
                // With no camera the distance counts as 0, so everything plays. Squared values
                // avoid a square root: 45² = 2025.
                float sqrDistance = camera != null ? (camera.transform.position - feet).sqrMagnitude : 0f;
                if (sqrDistance > FxDistance * FxDistance) {
                    return;
                }

                if (up) {
                    Grow(fx, feet, stage, last);
                }
                else {
                    Shrink(fx, feet);
                }

                if (sqrDistance > SoundDistance * SoundDistance) {
                    return;
                }
                if (up) {
                    // Growing plays a sound on every step, at 0.95 on the last and 0.55 otherwise;
                    // shrinking plays one only on the last step.
                    GameSounds.PlayUi(GrowSoundId, last ? 0.95f : 0.55f);
                }
                else if (last) {
                    GameSounds.PlayUi(ShrinkSoundId, 0.4f);
                }
            }
            catch (Exception ex) {
                // Effect failures are logged here and never reach the caller.
                LogError("estouro da fúria", ex);
            }
        }

        private static void Grow(GnomeLevelFx fx, Vector3 feet, int stage, bool last) {
            // Spark heights center on this stage's right-shoulder y. With count 10, sparks start
            // 2π/10 ≈ 0.63 rad apart, each jittered by up to ±0.18 rad. Indices 0, 3, 6 and 9 use
            // Ember and the rest use Fury.
            float chest = VoxelLibrary.GnomeShoulder(stage, true).y;
            int count = last ? 16 : 10;
            for (int i = 0; i < count; i++) {
                float angle = i / (float)count * Mathf.PI * 2f + UnityEngine.Random.Range(-0.18f, 0.18f);
                fx.SpawnWorldSpark(feet, angle, 0.12f, UnityEngine.Random.Range(1.1f, 2.2f),
                    chest + UnityEngine.Random.Range(-0.18f, 0.22f), UnityEngine.Random.Range(-0.3f, 1.1f),
                    UnityEngine.Random.Range(0.35f, 0.6f), UnityEngine.Random.Range(0.035f, 0.06f),
                    i % 3 == 0 ? Ember : Fury, UnityEngine.Random.Range(2f, 3.4f));
            }
            if (last) {
                fx.SpawnWorldRing(feet, 0.5f, 0.22f, 0.05f, chest + 0.3f, 0.4f, 0.055f, Fury);
            }
            // Every grow puts a dust ring at ground level, wider on the last step.
            fx.SpawnWorldRing(feet, 0.18f, last ? 1.5f : 1.1f, 0.04f, 0.04f, 0.5f, 0.045f, Dust);
            Feet(fx, feet, last ? 7 : 5);
        }

        private static void Shrink(GnomeLevelFx fx, Vector3 feet) {
            fx.SpawnWorldRing(feet, 0.15f, 0.8f, 0.04f, 0.04f, 0.4f, 0.035f, Dust);
            Feet(fx, feet, 5);
        }

        /// <summary>
        /// Same even spread around the feet with wider jitter (±0.3 rad), and low, short-lived dust
        /// sparks.
        /// </summary>
        private static void Feet(GnomeLevelFx fx, Vector3 feet, int count) {
            for (int i = 0; i < count; i++) {
                float angle = i / (float)count * Mathf.PI * 2f + UnityEngine.Random.Range(-0.3f, 0.3f);
                fx.SpawnWorldSpark(feet, angle, UnityEngine.Random.Range(0.1f, 0.24f), UnityEngine.Random.Range(0.5f, 1f),
                    UnityEngine.Random.Range(0.02f, 0.1f), UnityEngine.Random.Range(0.15f, 0.4f),
                    UnityEngine.Random.Range(0.4f, 0.7f), UnityEngine.Random.Range(0.04f, 0.075f), Dust,
                    UnityEngine.Random.Range(0.6f, 1.4f));
            }
        }

        // Re arma a contagem da pré-montagem quando o componente é desligado.
        private void OnDisable() {
            // The countdown restarts from scratch when the component is enabled again.
            _prewarmAt = -1f;
        }

        // Alguns segundos depois de haver gnomos, monta as fases maiores, uma por frame.
        private float _prewarmAt = -1f;

        /// <summary>
        /// A negative _prewarmAt means not armed. With no gnomes the timer disarms. The first frame
        /// with gnomes arms it 3 s ahead, and after that each frame builds at most one stage, 2
        /// before 3.
        /// </summary>
        private void LateUpdate() {
            if (GnomeEntity.All.Count == 0) {
                _prewarmAt = -1f;
                return;
            }
            if (_prewarmAt < 0f) {
                _prewarmAt = Time.time + PrewarmDelay;
                return;
            }
            if (Time.time < _prewarmAt) {
                return;
            }

            try {
                if (!VoxelLibrary.GnomeStageReady(2)) {
                    VoxelLibrary.PrewarmGnomeStage(2);
                    // Returning here leaves stage 3 for a later frame, so no frame builds both
                    // stages.
                    return;
                }
                if (!VoxelLibrary.GnomeStageReady(3)) {
                    VoxelLibrary.PrewarmGnomeStage(3);
                }
            }
            catch (Exception ex) {
                // A failure delays the next attempt by 30 s instead of retrying every frame.
                _prewarmAt = Time.time + 30f;
                LogError("montar as fases do gnomo", ex);
            }
        }

        // Uma falha num efeito não pode derrubar esta classe inteira ("nunca lance dentro de um
        // Update"), mas também não pode ficar muda.
        private static void LogError(string what, Exception ex) {
            // One static timer serves every caller: after a log, any error in the next 10 s is
            // dropped. Unscaled time keeps that window the same when timeScale changes.
            if (Time.unscaledTime < _nextErrorLog) {
                return;
            }
            _nextErrorLog = Time.unscaledTime + 10f;
            Plugin.Log.LogError($"Gnomes: erro ({what}): {ex}");
        }

        private static float _nextErrorLog;
    }
}
