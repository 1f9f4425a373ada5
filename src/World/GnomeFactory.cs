/*
 * Builds the networked objects this system creates from nothing: the gnome, the stash, the fairy
 * and the hat. Each Create method follows the same path. It makes an inactive root on the
 * interactable layer and hangs pivots and mesh children under it. It then adds a NetworkIdentity
 * and the matching entity component, hands that component the pieces through Init, and activates
 * the root last. Meshes and materials come from VoxelLibrary, and glow parts lose shadows through
 * NoShadows. The sprite material and the interactable layer are looked up once and kept in static
 * fields that every call shares.
 */
using Gnomes.Net;
using Mirror;
using UnityEngine;
using UnityEngine.Rendering;

namespace Gnomes.World {
    // Monta os objetos que o nosso sistema cria do zero: o gnomo, o esconderijo, a fada e o chapéu.
    internal static class GnomeFactory {
        /// <summary>
        /// Narrows the stash collider's base: 1.435 × 0.85 = 1.21975, used for both width and
        /// depth.
        /// </summary>
        private const float StashBoxWidthFraction = 0.85f;

        /// <summary>
        /// Chosen by EnsureSpriteMaterial and reused for every later sprite. It stays null when no
        /// usable shader was found.
        /// </summary>
        private static Material _spriteMaterial;
        /// <summary>
        /// Set on the first sprite before any search starts, so the search runs at most once, even
        /// if it finds nothing.
        /// </summary>
        private static bool _materialChecked;

        /// <summary>
        /// Builds the gnome from stage 1 meshes. The parts array has a fixed slot order that
        /// filters mirrors: 0 body, 1 right leg, 2 left leg, 3 right arm, 4 left arm, 5 hat glow.
        /// The entity receives both arrays, the four limb pivots, the icon sprite and the collider.
        /// </summary>
        public static GameObject CreateGnome(GnomeKind kind, Vector3 position, Quaternion rotation) {
            GameObject root = CreateRoot("Gnomes_Gnome_" + kind, position, rotation);

            // a colisão fica na raiz
            BoxCollider box = root.AddComponent<BoxCollider>();
            // The box spans from the root's origin up to 1.06 m, because the center at 0.53 is
            // half the height.
            box.center = new Vector3(0f, 0.53f, 0f);
            box.size = new Vector3(0.6f, 1.06f, 0.6f);
            // Kinematic and without gravity, so physics never moves the gnome. Only code moves its
            // transform.
            AddKinematicBody(root);

            // Standing separates the visible model from the root, which keeps the collider. The
            // legs hang directly from Standing, while the arms and the hat glow hang from the
            // body.
            GameObject standing = new GameObject("Standing");
            standing.transform.SetParent(root.transform, false);

            int stage = 1;
            MeshRenderer[] parts = new MeshRenderer[6];
            MeshFilter[] filters = new MeshFilter[6];

            parts[0] = CreatePart(standing.transform, stage, kind, VoxelLibrary.GnomePart.Body, "Body");
            // The body transform becomes the parent of the arms and the hat glow, so those parts
            // follow whatever the body does.
            Transform body = parts[0].transform;

            // o brilho do chapéu fica preso ao corpo e não faz sombra
            MeshRenderer hatGlow = CreatePart(body, stage, kind, VoxelLibrary.GnomePart.HatGlow, "HatGlow");
            NoShadows(hatGlow);
            parts[5] = hatGlow;

            // Braço e perna são filhos de um pivô na junta, para recuarem pelo ombro e pelo
            // quadril em vez de girar em cima do corpo.
            Transform armR = CreateJoint(body, "ArmR", VoxelLibrary.GnomeShoulder(stage, true), stage, kind, VoxelLibrary.GnomePart.ArmR, out parts[3]);
            Transform armL = CreateJoint(body, "ArmL", VoxelLibrary.GnomeShoulder(stage, false), stage, kind, VoxelLibrary.GnomePart.ArmL, out parts[4]);
            Transform legR = CreateJoint(standing.transform, "LegR", VoxelLibrary.GnomeHip(stage, true), stage, kind, VoxelLibrary.GnomePart.LegR, out parts[1]);
            Transform legL = CreateJoint(standing.transform, "LegL", VoxelLibrary.GnomeHip(stage, false), stage, kind, VoxelLibrary.GnomePart.LegL, out parts[2]);

            // Runs only after all six slots are filled above; an empty slot would throw on
            // GetComponent.
            for (int i = 0; i < parts.Length; i++) {
                filters[i] = parts[i].GetComponent<MeshFilter>();
            }

            // Starts with no sprite assigned and floats 1.35 m above the root's origin.
            SpriteRenderer sprite = CreateSprite(root.transform, "CarriedIcon", null, new Vector3(0f, 1.35f, 0f));

            root.AddComponent<NetworkIdentity>();
            GnomeEntity entity = root.AddComponent<GnomeEntity>();
            entity.Init(kind, standing.transform, parts, filters, legL, legR, armL, armR, sprite, box);

            // Activating last means the entity's Awake and OnEnable run only after Init has
            // received every piece.
            root.SetActive(true);
            return root;
        }

        // Uma junta é um pivô na posição da articulação. A malha se desloca o contrário dela, para
        // que continue no mesmo lugar e só o pivô gire.
        private static MeshRenderer CreatePart(Transform parent, int stage, GnomeKind kind, VoxelLibrary.GnomePart part, string name) {
            // The second mesh output is discarded; gnome parts use only the first mesh.
            VoxelLibrary.GetGnomePart(stage, kind, part, out Mesh mesh, out Mesh _, out Material material);
            MeshRenderer renderer = CreateModel(parent, mesh, material);
            renderer.gameObject.name = name;
            return renderer;
        }

        /// <summary>
        /// Puts a pivot at the joint and offsets the mesh by the negated joint, so the mesh stays
        /// where it would be without the pivot. For a joint at (0.3, 0.8, 0), the mesh sits at
        /// (-0.3, -0.8, 0) under the pivot, and rotating the pivot swings the limb around that
        /// point.
        /// </summary>
        private static Transform CreateJoint(Transform parent, string name, Vector3 joint, int stage, GnomeKind kind, VoxelLibrary.GnomePart part, out MeshRenderer renderer) {
            GameObject pivot = new GameObject(name);
            pivot.transform.SetParent(parent, false);
            pivot.transform.localPosition = joint;

            VoxelLibrary.GetGnomePart(stage, kind, part, out Mesh mesh, out Mesh _, out Material material);
            renderer = CreateModel(pivot.transform, mesh, material);
            renderer.transform.localPosition = -joint;
            return pivot.transform;
        }

        // O esconderijo: corpo e tampa, cada um com o seu brilho e, se houver, uma versão de longe.
        public static GameObject CreateStash(Vector3 position, Quaternion rotation) {
            GameObject root = CreateRoot("Gnomes_Stash", position, rotation);
            Transform rootTransform = root.transform;
            // Body and body glow sit at the root's origin. Their far versions come back through
            // out parameters, and those decide whether a LOD group is built.
            MeshRenderer body = CreateStashPart(rootTransform, "Body", VoxelLibrary.StashPart.Body, Vector3.zero, out MeshRenderer bodyFar);
            MeshRenderer bodyGlow = CreateStashPart(rootTransform, "BodyGlow", VoxelLibrary.StashPart.BodyGlow, Vector3.zero, out MeshRenderer bodyGlowFar);

            // o tampo pivota pela borda de trás: a frente é que abre
            GameObject hinge = new GameObject("LidHinge");
            hinge.transform.SetParent(rootTransform, false);
            hinge.transform.localPosition = VoxelLibrary.StashHingeLocal;
            // The lid meshes are offset by the negated hinge position, the same method CreateJoint
            // uses, so they keep their place and rotate around the hinge.
            Vector3 lidOffset = -VoxelLibrary.StashHingeLocal;

            MeshRenderer lid = CreateStashPart(hinge.transform, "Lid", VoxelLibrary.StashPart.Lid, lidOffset, out MeshRenderer lidFar);
            MeshRenderer lidGlow = CreateStashPart(hinge.transform, "LidGlow", VoxelLibrary.StashPart.LidGlow, lidOffset, out MeshRenderer lidGlowFar);

            Renderer[] renderers;
            // The LOD group is built only when all four far meshes exist. If any far mesh is null,
            // only the four near renderers are used and nothing switches with distance.
            if (bodyFar != null && bodyGlowFar != null && lidFar != null && lidGlowFar != null) {
                LODGroup group = root.AddComponent<LODGroup>();
                group.fadeMode = LODFadeMode.None;
                // Together with size 1.785, this describes an object 1.785 m tall whose center
                // sits at half that height, the same box the collider uses below.
                group.localReferencePoint = new Vector3(0f, 0.8925f, 0f);
                group.size = 1.785f;
                // The near set shows until the stash covers less screen height than a 1.785 m
                // object covers at 60 m; below that, the far set shows. Its threshold of 0 keeps
                // it visible at any distance. The threshold is computed once, with the camera and
                // lodBias of this moment.
                group.SetLODs(new LOD[] {
                    new LOD(GnomeCamera.LodHeightAt(1.785f, 60f), new Renderer[] { body, bodyGlow, lid, lidGlow }),
                    new LOD(0f, new Renderer[] { bodyFar, bodyGlowFar, lidFar, lidGlowFar }),
                });
                // The entity gets near and far renderers together, near set first and in the same
                // part order in both halves.
                renderers = new Renderer[] { body, bodyGlow, lid, lidGlow, bodyFar, bodyGlowFar, lidFar, lidGlowFar };
            }
            else {
                renderers = new Renderer[] { body, bodyGlow, lid, lidGlow };
            }

            BoxCollider box = root.AddComponent<BoxCollider>();
            // The base is 1.21975 m square. The height of 1.785 with the center at half of it puts
            // the box bottom at the root.
            float span = 1.435f * StashBoxWidthFraction;
            box.center = new Vector3(0f, 0.8925f, 0f);
            box.size = new Vector3(span, 1.785f, span);

            root.AddComponent<NetworkIdentity>();
            root.AddComponent<StashEntity>().Init(renderers, hinge.transform);

            root.SetActive(true);
            return root;
        }

        /// <summary>
        /// Returns the near renderer. far receives a second renderer with the far mesh, the same
        /// material and the same offset, or null when VoxelLibrary gives no far mesh. Only BodyGlow
        /// and LidGlow lose shadows, on both renderers.
        /// </summary>
        private static MeshRenderer CreateStashPart(Transform parent, string name, VoxelLibrary.StashPart part, Vector3 offset, out MeshRenderer far) {
            VoxelLibrary.GetStashPart(part, out Mesh mesh, out Mesh farMesh, out Material material);
            bool glow = part == VoxelLibrary.StashPart.BodyGlow || part == VoxelLibrary.StashPart.LidGlow;

            MeshRenderer near = CreateModel(parent, mesh, material);
            near.gameObject.name = name;
            near.transform.localPosition = offset;
            if (glow) {
                NoShadows(near);
            }

            // An out parameter must be assigned on every path, so far starts as null before the
            // check.
            far = null;
            if (farMesh != null) {
                far = CreateModel(parent, farMesh, material);
                far.gameObject.name = name + "Far";
                far.transform.localPosition = offset;
                if (glow) {
                    NoShadows(far);
                }
            }
            return near;
        }

        // A fada: corpo, duas asas, o miolo de luz e uma luz pontual, nada disso com sombras.
        public static GameObject CreateFairy(Vector3 position, Quaternion rotation) {
            GameObject root = CreateRoot("Gnomes_Fairy", position, rotation);

            // o pivô que flutua fica acima da raiz
            GameObject hover = new GameObject("Hover");
            hover.transform.SetParent(root.transform, false);
            // The body, wings, core and light are all children of Hover, so moving that one pivot
            // moves them together.
            hover.transform.localPosition = new Vector3(0f, FairyEntity.HoverHeight, 0f);

            VoxelLibrary.GetFairyBody(out Mesh body, out Material bodyMaterial);
            MeshRenderer bodyRenderer = CreateModel(hover.transform, body, bodyMaterial);
            bodyRenderer.gameObject.name = "Body";
            NoShadows(bodyRenderer);

            VoxelLibrary.GetFairyWing(out Mesh wing, out Material wingMaterial);
            // Side -1 builds the left wing and +1 the right wing from the same mesh and material.
            Transform leftWing = CreateWing(hover.transform, "WingL", -1f, wing, wingMaterial, out MeshRenderer leftRenderer);
            Transform rightWing = CreateWing(hover.transform, "WingR", 1f, wing, wingMaterial, out MeshRenderer rightRenderer);
            NoShadows(leftRenderer);
            NoShadows(rightRenderer);

            // o miolo da luz tem o próprio pivô
            GameObject coreObject = new GameObject("Core");
            coreObject.transform.SetParent(hover.transform, false);
            // The core gets its own pivot at FairyCoreLocal. The mesh under it is placed at
            // FairyCoreMeshOffset, a separate value rather than the negated pivot used in
            // CreateJoint.
            coreObject.transform.localPosition = VoxelLibrary.FairyCoreLocal;
            VoxelLibrary.GetFairyCore(out Mesh core, out Material coreMaterial);
            MeshRenderer coreRenderer = CreateModel(coreObject.transform, core, coreMaterial);
            coreRenderer.transform.localPosition = VoxelLibrary.FairyCoreMeshOffset;
            NoShadows(coreRenderer);

            // uma luz pontual quente, sem sombras
            GameObject lightObject = new GameObject("Glow");
            lightObject.transform.SetParent(hover.transform, false);
            lightObject.transform.localPosition = new Vector3(0f, 1.9549999f, 0.2f);
            Light glow = lightObject.AddComponent<Light>();
            glow.type = LightType.Point;
            glow.color = new Color(1f, 0.92f, 0.66f);
            glow.range = 9f;
            glow.intensity = 2.2f;
            // With the light casting no shadows as well, no part of the fairy casts shadows.
            glow.shadows = LightShadows.None;
            glow.renderMode = LightRenderMode.Auto;

            root.AddComponent<NetworkIdentity>();
            FairyEntity entity = root.AddComponent<FairyEntity>();
            entity.Init(hover.transform, bodyRenderer, leftWing, rightWing, leftRenderer, rightRenderer, coreObject.transform, coreRenderer, glow);

            root.SetActive(true);
            return root;
        }

        // O chapéu do gnomo, com o brilho num objeto à parte e sem sombras.
        public static GameObject CreateHat(GnomeKind kind, Vector3 position, Quaternion rotation) {
            GameObject root = CreateRoot("Gnomes_Hat_" + kind, position, rotation);

            GameObject spin = new GameObject("Spin");
            spin.transform.SetParent(root.transform, false);
            spin.transform.localPosition = new Vector3(0f, HatEntity.HoverHeight, 0f);
            // The scale on Spin applies to both child meshes, so the hat and its glow stay matched
            // in size.
            spin.transform.localScale = Vector3.one * HatEntity.ModelScale;

            VoxelLibrary.GetHat(kind, out Mesh hat, out Material hatMaterial, out Mesh glow, out Material glowMaterial);
            // Both meshes drop by HatMeshDrop below the Spin pivot, which sits at
            // HatEntity.HoverHeight. Rotating Spin therefore turns them around a point above their
            // local origin.
            Vector3 fit = new Vector3(0f, -VoxelLibrary.HatMeshDrop, 0f);

            MeshRenderer hatRenderer = CreateModel(spin.transform, hat, hatMaterial);
            hatRenderer.gameObject.name = "Hat";
            hatRenderer.transform.localPosition = fit;

            MeshRenderer glowRenderer = CreateModel(spin.transform, glow, glowMaterial);
            glowRenderer.gameObject.name = "HatGlow";
            glowRenderer.transform.localPosition = fit;
            NoShadows(glowRenderer);

            root.AddComponent<NetworkIdentity>();
            root.AddComponent<HatEntity>().Init(kind, spin.transform, new MeshRenderer[] { hatRenderer, glowRenderer });

            root.SetActive(true);
            return root;
        }

        /// <summary>
        /// Discrete detection and no interpolation; collisions stay detected even though the body
        /// never moves by physics.
        /// </summary>
        private static Rigidbody AddKinematicBody(GameObject go) {
            Rigidbody body = go.AddComponent<Rigidbody>();
            body.isKinematic = true;
            body.useGravity = false;
            body.interpolation = RigidbodyInterpolation.None;
            body.collisionDetectionMode = CollisionDetectionMode.Discrete;
            body.detectCollisions = true;
            return body;
        }

        private static void NoShadows(MeshRenderer renderer) {
            renderer.shadowCastingMode = ShadowCastingMode.Off;
            renderer.receiveShadows = false;
        }

        /// <summary>
        /// The pivot x is -0.00875 - root.x for the left wing and -0.00875 + root.x for the right,
        /// so both wings share one small shift and sit mirrored around it. The mesh offset x and
        /// the x scale also flip with side, which turns one wing mesh into a left and a right wing.
        /// </summary>
        private static Transform CreateWing(Transform parent, string name, float side, Mesh mesh, Material material, out MeshRenderer renderer) {
            GameObject pivot = new GameObject(name);
            pivot.transform.SetParent(parent, false);
            // o pivô fica na raiz da asa, para ela bater girando por ali
            Vector3 root = VoxelLibrary.FairyWingLocal;
            pivot.transform.localPosition = new Vector3(-0.00875f + root.x * side, root.y, root.z);

            Vector3 pin = VoxelLibrary.FairyWingMeshOffset;
            renderer = CreateModel(pivot.transform, mesh, material);
            renderer.transform.localPosition = new Vector3(pin.x * side, pin.y, pin.z);
            // espelha a malha conforme o lado
            renderer.transform.localScale = new Vector3(side, 1f, 1f);
            return pivot.transform;
        }

        /// <summary>
        /// The root starts inactive so components can be added and initialized before anything
        /// runs. Only the root gets the interactable layer; children made with new GameObject keep
        /// the default layer.
        /// </summary>
        private static GameObject CreateRoot(string name, Vector3 position, Quaternion rotation) {
            GameObject go = new GameObject(name);
            go.SetActive(false);
            go.transform.SetPositionAndRotation(position, rotation);
            go.layer = InteractableLayer();
            return go;
        }

        /// <summary>
        /// Always named "Model", and callers rename it when needed. Assigning sharedMesh and
        /// sharedMaterial makes the renderer reference the library's assets instead of per-instance
        /// copies.
        /// </summary>
        private static MeshRenderer CreateModel(Transform parent, Mesh mesh, Material material) {
            GameObject go = new GameObject("Model");
            go.transform.SetParent(parent, false);
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            MeshRenderer renderer = go.AddComponent<MeshRenderer>();
            renderer.sharedMaterial = material;
            return renderer;
        }

        private static SpriteRenderer CreateSprite(Transform parent, string name, Sprite sprite, Vector3 localPos) {
            GameObject go = new GameObject(name);
            go.transform.SetParent(parent, false);
            go.transform.localPosition = localPos;
            SpriteRenderer sr = go.AddComponent<SpriteRenderer>();
            sr.sprite = sprite;
            // Applied right after creation, so the sprite gets the shared material before anyone
            // uses it.
            EnsureSpriteMaterial(sr);
            return sr;
        }

        // O SpriteRenderer novo pode vir sem um material que funcione: escolhe um uma vez e o
        // guarda para os próximos.
        private static void EnsureSpriteMaterial(SpriteRenderer sr) {
            if (!_materialChecked) {
                _materialChecked = true;
                Material own = sr.sharedMaterial;
                // The new renderer's own material is kept only if its shader is supported on this
                // device. In that case nothing is searched or logged.
                if (own != null && own.shader != null && own.shader.isSupported) {
                    _spriteMaterial = own;
                }
                else {
                    // aproveita um sprite que já esteja na cena e funcione...
                    foreach (SpriteRenderer other in Object.FindObjectsByType<SpriteRenderer>(FindObjectsInactive.Include, FindObjectsSortMode.None)) {
                        // Skips sr itself and takes the first supported material among all sprite
                        // renderers, inactive ones included. The search order is not specified.
                        if (other != sr && other.sharedMaterial != null && other.sharedMaterial.shader != null && other.sharedMaterial.shader.isSupported) {
                            _spriteMaterial = other.sharedMaterial;
                            break;
                        }
                    }
                    // ...e, na falta, pega o shader padrão 2D da pipeline pelo nome.
                    if (_spriteMaterial == null) {
                        // Tries the URP 2D unlit sprite shader first and the built-in sprite
                        // shader second.
                        Shader unlit = Shader.Find("Universal Render Pipeline/2D/Sprite-Unlit-Default") ?? Shader.Find("Sprites/Default");
                        if (unlit != null) {
                            // HideAndDontSave keeps the created material out of the hierarchy, out
                            // of scene saves and safe from unloading as an unused asset.
                            _spriteMaterial = new Material(unlit) { hideFlags = HideFlags.HideAndDontSave };
                        }
                    }
                    // Logged only when the renderer's own material was rejected. It names the
                    // chosen shader or warns that the sprite may be invisible.
                    Plugin.Log.LogInfo("Gnomes: material de sprite = " + (_spriteMaterial != null ? _spriteMaterial.shader.name : "NENHUM (sprite pode ficar invisivel)"));
                }
            }
            // When nothing was found, the renderer keeps whatever material it came with.
            if (_spriteMaterial != null) {
                sr.sharedMaterial = _spriteMaterial;
            }
        }

        // A camada vem de um objeto do jogo que o jogador consegue mirar (a forja). Na falta
        // dele, vale a camada "Interactable" ou, se ela não existir, a padrão.
        private static int _interactableLayer = -1;

        /// <summary>
        /// A found value is cached and logged once. Without a Forge nothing is cached: the call
        /// returns the "Interactable" layer or 0, and the next call searches again.
        /// </summary>
        public static int InteractableLayer() {
            if (_interactableLayer >= 0) {
                return _interactableLayer;
            }
            Forge forge = Object.FindAnyObjectByType<Forge>();
            if (forge != null) {
                // Searches children including inactive ones and takes the first collider whose own
                // GameObject has an ICrosshairTarget.
                foreach (Collider collider in forge.GetComponentsInChildren<Collider>(true)) {
                    if (collider.GetComponent<ICrosshairTarget>() != null) {
                        _interactableLayer = collider.gameObject.layer;
                        break;
                    }
                }
                if (_interactableLayer < 0) {
                    // Falls back to the Forge's own layer when no collider under it qualifies.
                    _interactableLayer = forge.gameObject.layer;
                }
            }
            if (_interactableLayer < 0) {
                int named = LayerMask.NameToLayer("Interactable");
                if (named >= 0) {
                    return named;
                }
                // a camada padrão da Unity
                return 0;
            }
            Plugin.Log.LogInfo($"Gnomes: camada interagível = {_interactableLayer} ({LayerMask.LayerToName(_interactableLayer)})");
            return _interactableLayer;
        }

        // Esquece a camada já decidida, para que seja procurada de novo.
        public static void ResetCaches() {
            // Clears only the layer. The chosen sprite material and its checked flag stay as they
            // are.
            _interactableLayer = -1;
        }
    }
}
