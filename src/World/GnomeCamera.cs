using UnityEngine;

namespace Gnomes.World {
    // A câmera dos efeitos.
    internal static class GnomeCamera {
        public static Camera Get() {
            // Falls back to Camera.main when the manager's camera is missing or disabled; the
            // result may still be null.
            if (CameraManager.Instance != null
                && CameraManager.Instance.MainCamera != null
                && CameraManager.Instance.MainCamera.isActiveAndEnabled)
            {
                return CameraManager.Instance.MainCamera;
            }
            return Camera.main;
        }

        // A altura que um objeto de `size` metros, parado a `distance` metros ocupa na tela.
        // O `lodBias` do jogo já entra na conta, e o resultado serve de limiar para trocar a LOD.
        public static float LodHeightAt(float size, float distance) {
            Camera camera = Get();
            // Orthographic or missing cameras count as 60°.
            float vFov = (camera != null && !camera.orthographic) ? camera.fieldOfView : 60f;
            float halfFov = Mathf.Clamp(vFov, 20f, 150f) * 0.5f * Mathf.Deg2Rad;
            float bias = Mathf.Max(0.05f, QualitySettings.lodBias);
            // With 1.785 m at 60 m, a 60° FOV and bias 1: 0.5 × 1.785 / (60 × tan 30°) ≈ 0.026.
            float screenHeight = 0.5f * size * bias / (Mathf.Max(0.01f, distance) * Mathf.Tan(halfFov));
            return Mathf.Clamp(screenHeight, 0.0001f, 0.9f);
        }
    }
}
