/*
 * Recolours a player's underwear every frame from a shame record. LateUpdate finds the body
 * material and remembers the untinted leg and chest textures. It then picks a record through
 * Resolve (a preview, the local state or another client's networked values) and drops it when real
 * armour is worn. The record goes to UpdateLegMeshes, which hides, tints or inflates the equipped
 * leg item's renderers, and to UpdateSlot, which swaps the body's _LegsTex and _ChestTex for
 * tinted copies from TextureTinter. With no record, every touched texture, mesh and renderer goes
 * back to what it was, and OnDestroy puts the source textures back on the body material.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace LoinclothOfShame
{
    public class ShameRenderer : MonoBehaviour
    {
        /// <summary>
        /// These private VisEquipment fields are looked up once per type and are null when the
        /// field doesn't exist; every use below checks for that before reading.
        /// </summary>
        private static readonly FieldInfo _bodyModelField =
            AccessTools.Field(typeof(VisEquipment), "m_bodyModel");

        private static readonly FieldInfo _legItemField =
            AccessTools.Field(typeof(VisEquipment), "m_legItem");

        private static readonly FieldInfo _chestItemField =
            AccessTools.Field(typeof(VisEquipment), "m_chestItem");

        /// <summary>
        /// For each leg-item renderer this holds the instanced material it was given, the texture
        /// property in use and the untinted texture, so the texture can be put back and the
        /// material destroyed once the renderer is gone.
        /// </summary>
        private readonly Dictionary<Renderer, (Material mat, string prop, Texture orig)> _meshTex =
            new Dictionary<Renderer, (Material mat, string prop, Texture orig)>();

        /// <summary>
        /// Holds only renderers this code disabled, so re-enabling never turns on one that was
        /// already switched off.
        /// </summary>
        private readonly HashSet<Renderer> _hidden = new HashSet<Renderer>();

        private static readonly FieldInfo _modelIndexField =
            AccessTools.Field(typeof(VisEquipment), "m_modelIndex");

        private static readonly FieldInfo _legInstancesField =
            AccessTools.Field(typeof(VisEquipment), "m_legItemInstances");

        // Inflate the existing loincloth mesh along its normals.
        // Cached per (original mesh, amount).
        private static readonly Dictionary<(int, int), Mesh> _puffed = new Dictionary<(int, int), Mesh>();
        /// <summary>
        /// Instance ids of meshes already reported as unreadable, so that warning is logged once
        /// per mesh rather than every frame.
        /// </summary>
        private static readonly HashSet<int> _puffWarned = new HashSet<int>();

        /// <summary>
        /// Extrude the worn loincloth mesh along its normals.
        /// </summary>
        private void ApplyPuff(SkinnedMeshRenderer smr, bool active)
        {
            // The puff amount is in millimetres; a missing config entry counts as no puff.
            int mm = LoinclothOfShamePlugin.SkirtPuff?.Value ?? 0;
            // The first mesh seen on a renderer is kept as its original, so a puffed copy assigned
            // later is never taken as the source and puffed a second time.
            if (!_origMesh.TryGetValue(smr, out var orig) || orig == null)
            {
                if (smr.sharedMesh == null) return;
                orig = smr.sharedMesh;
                _origMesh[smr] = orig;
            }

            // No look, or a zero or negative amount, restores the original mesh.
            if (!active || mm <= 0)
            {
                if (smr.sharedMesh != orig) smr.sharedMesh = orig;
                return;
            }

            // The key holds both the mesh and the amount, so changing the setting builds a new
            // copy and leaves earlier ones in the cache.
            var key = (orig.GetInstanceID(), mm);
            if (!_puffed.TryGetValue(key, out var mesh) || mesh == null)
            {
                // Vertices can only be read from a readable mesh; otherwise the renderer keeps
                // whatever mesh it already has.
                if (!orig.isReadable)
                {
                    if (_puffWarned.Add(orig.GetInstanceID()))
                        LoinclothOfShamePlugin.Log?.LogWarning($"SkirtPuff: mesh '{orig.name}' isn't readable by mods — puff can't be applied");
                    return;
                }
                try
                {
                    // Work is done on a copy, so the shared mesh asset used by every other wearer
                    // is left alone.
                    mesh = UnityEngine.Object.Instantiate(orig);
                    mesh.name = orig.name + "_puff" + mm;
                    var verts = mesh.vertices;
                    var normals = mesh.normals;

                    // Mesh units back to the renderer's scale — the leg item is
                    // parented under a scaled bone.
                    float origMag = orig.bounds.size.magnitude;
                    float rendMag = smr.bounds.size.magnitude;
                    float scale = rendMag > 1e-6f && origMag > 1e-9f ? origMag / rendMag : 1f;

                    // Example: original bounds magnitude 1.0 and renderer bounds 0.5 give scale 2,
                    // so 10 mm becomes 0.01 × 2 = 0.02 mesh units; degenerate bounds fall back to
                    // scale 1.
                    float amt = mm / 1000f * scale;
                    // Without exactly one normal per vertex the copy is cached with its vertices
                    // unchanged.
                    if (normals != null && normals.Length == verts.Length)
                        for (int i = 0; i < verts.Length; i++) verts[i] += normals[i] * amt;
                    mesh.vertices = verts;
                    // Bounds are recomputed so culling matches the moved vertices.
                    mesh.RecalculateBounds();
                    _puffed[key] = mesh;
                    LoinclothOfShamePlugin.Log?.LogInfo($"SkirtPuff: '{orig.name}' puffed out {mm} mm ({verts.Length} verts)");
                }
                catch (Exception ex)
                {
                    // Nothing is cached on failure, so the build is tried again on the next call.
                    LoinclothOfShamePlugin.Log?.LogWarning($"SkirtPuff failed: {ex.Message}");
                    return;
                }
            }
            if (smr.sharedMesh != mesh) smr.sharedMesh = mesh;
        }

        /// <summary>
        /// Works on the leg item GameObjects that VisEquipment instantiated. It hides their
        /// renderers for some looks, otherwise tints their main texture and applies the puff, and
        /// restores both once the look is cleared.
        /// </summary>
        private void UpdateLegMeshes(ShameRecord look)
        {
            IList list = null;
            // A missing field or a failed read leaves list null, which skips the per-renderer work
            // and re-enables everything hidden.
            try { list = _legInstancesField?.GetValue(_vis) as IList; } catch { }

            // Hiding applies to naked records and to any style other than Classic; a Classic look
            // keeps the leg item visible and tinted.
            bool hide = look != null && (look.Naked || look.Style != UndieStyle.Classic);

            // Logged once per component, for the local player only, the first time a look applies.
            if (_player != null && _player == Player.m_localPlayer && !_loggedMeshes && look != null)
            {
                _loggedMeshes = true;
                var names = new List<string>();
                if (list != null)
                    foreach (var o in list)
                        if (o is GameObject g && g != null) names.Add(g.name);
                LoinclothOfShamePlugin.Log?.LogInfo(
                    $"Leg item meshes: field={_legInstancesField != null}, count={(list != null ? list.Count : -1)} [{string.Join(", ", names)}], hide={hide}");
            }

            // Hide/show renderers on the instantiated leg item GameObjects
            if (list != null)
            {
                foreach (var o in list)
                {
                    if (!(o is GameObject go) || go == null) continue;
                    foreach (var r in go.GetComponentsInChildren<Renderer>(true))
                    {
                        if (hide)
                        {
                            // Renderers that are already disabled are skipped, so they never enter
                            // _hidden.
                            if (r.enabled) { r.enabled = false; _hidden.Add(r); }
                        }
                        else
                        {
                            // Renderers this code hid come back as soon as the look no longer
                            // calls for hiding.
                            if (_hidden.Remove(r)) r.enabled = true;
                            // Entered with a look, or with no look for a renderer tinted earlier,
                            // so that renderer gets its source texture and original mesh back.
                            if (look != null || _meshTex.ContainsKey(r))
                            {
                                if (r is SkinnedMeshRenderer smr) ApplyPuff(smr, look != null);
                                // Renderer.material gives this renderer its own material instance,
                                // so tinting doesn't reach other players wearing the same item.
                                var m = r.material;
                                if (m == null) continue;
                                // Either texture property name is accepted; a material with
                                // neither is left alone.
                                string prop = m.HasProperty("_MainTex") ? "_MainTex"
                                            : m.HasProperty("_BaseMap") ? "_BaseMap" : "";
                                if (prop.Length == 0) continue;
                                var current = m.GetTexture(prop);
                                // An empty slot falls back to the texture recorded earlier for
                                // this renderer.
                                if (current == null && _meshTex.TryGetValue(r, out var rec)) current = rec.orig;
                                if (current == null) continue;
                                var src = TextureTinter.SourceOf(current);
                                // A leg item swapped out by an equipment change leaves dead renderers;
                                // they are dropped with the material copy each was given.
                                if (!_meshTex.ContainsKey(r))
                                    foreach (var dead in new List<Renderer>(_meshTex.Keys))
                                        if (dead == null) { Destroy(_meshTex[dead].mat); _meshTex.Remove(dead); }
                                // The record is rewritten with the current material and source on
                                // every pass.
                                _meshTex[r] = (m, prop, src);
                                // With no look, or when TextureTinter returns null, want is the
                                // source itself, which is how the untinted texture goes back on.
                                var want = (look != null ? TextureTinter.GetWholeTinted(src, look) : null) ?? src;
                                if (m.GetTexture(prop) != want) m.SetTexture(prop, want);
                            }
                        }
                    }
                }
            }

            // Clothes look: put the originals back
            if (look == null || list == null)
            {
                // The null check covers renderers destroyed since they were hidden.
                foreach (var r in _hidden) if (r != null) r.enabled = true;
                _hidden.Clear();
            }
        }

        // _femaleCache invalidates whenever the body mesh changes.
        private Mesh _femaleCacheMesh;
        private int _femaleCache = -1; // -1 unknown, 0 male, 1 female

        /// <summary>
        /// Decides the body model from the body mesh name, then from a VisEquipment model index
        /// field, and otherwise assumes male. The answer is cached against the body mesh, and any
        /// exception reads as male.
        /// </summary>
        private bool IsFemale()
        {
            try
            {
                var mesh = (_body as SkinnedMeshRenderer)?.sharedMesh;
                // The cache only serves a non-null mesh, so a missing body mesh is examined again
                // on every call.
                if (mesh != null && mesh == _femaleCacheMesh && _femaleCache >= 0)
                    return _femaleCache == 1;

                int result = -1;
                string why = "";

                // Names are the reliable bit
                if (mesh != null)
                {
                    var nm = mesh.name.ToLowerInvariant();
                    // 'fem' is tested first, so a name containing both it and 'body' counts as
                    // female.
                    if (nm.Contains("fem")) { result = 1; why = $"mesh '{mesh.name}'"; }
                    else if (nm.Contains("body")) { result = 0; why = $"mesh '{mesh.name}'"; }
                }

                // VisEquipment's model index. Prefer whichever of these exists.
                if (result < 0 && _vis != null)
                {
                    // Fields are tried in order, and the first that exists and holds an int
                    // decides: 1 is female, any other value male.
                    foreach (var f in new[] { _modelIndexField, AccessTools.Field(typeof(VisEquipment), "m_currentModelIndex") })
                    {
                        if (f == null) continue;
                        if (f.GetValue(_vis) is int v) { result = v == 1 ? 1 : 0; why = $"field {f.Name}={v}"; break; }
                    }
                }

                if (result < 0) { result = 0; why = "unknown, assuming male"; }

                // Logging only when the result or mesh changes keeps this from repeating every
                // frame.
                if (mesh != _femaleCacheMesh || _femaleCache != result)
                {
                    _femaleCacheMesh = mesh;
                    _femaleCache = result;
                    if (_player != null && _player == Player.m_localPlayer)
                        LoinclothOfShamePlugin.Log?.LogInfo($"Body model: {(result == 1 ? "female" : "male")} ({why})");
                }
                return result == 1;
            }
            catch { return false; }
        }

        /// <summary>
        /// Makes Resolve return this record whatever the player or network state, and stops
        /// LateUpdate from ticking the dev cycler; a null record shows no look.
        /// </summary>
        internal void SetPreview(ShameRecord record)
        {
            _isPreview = true;
            _previewRecord = record;
        }

        private Player _player;
        private VisEquipment _vis;
        private ZNetView _nview;
        private Renderer _body;
        private bool _loggedMeshes;
        /// <summary>
        /// The original shared mesh of each leg-item renderer, as first seen by ApplyPuff.
        /// </summary>
        private readonly Dictionary<SkinnedMeshRenderer, Mesh> _origMesh = new Dictionary<SkinnedMeshRenderer, Mesh>();
        /// <summary>
        /// A reused record that ShameSync.TryRead fills for other players.
        /// </summary>
        private readonly ShameRecord _remote = new ShameRecord();

        private bool _isPreview;
        private ShameRecord _previewRecord;
        /// <summary>
        /// The last non-null source textures seen on the body. They are kept when a slot empties
        /// and are put back by OnDestroy.
        /// </summary>
        private Texture _legsSource;
        private Texture _chestSource;

        /// <summary>
        /// Components are fetched once; any may be null, and later code checks them or passes them
        /// to calls that do.
        /// </summary>
        private void Awake()
        {
            _player = GetComponent<Player>();
            _vis = GetComponent<VisEquipment>();
            _nview = GetComponent<ZNetView>();
        }

        /// <summary>
        /// Order of precedence is the preview record, then the local player's own state, then
        /// another client's values; the chosen record counts only if HasColor is set.
        /// </summary>
        private ShameRecord Resolve()
        {
            ShameRecord look;
            if (_isPreview)
            {
                look = _previewRecord;
            }
            else if (_player != null && _player == Player.m_localPlayer)
            {
                // Local state is used only once it belongs to the profile in play, so nothing is
                // drawn until LoadFor catches up; a frozen death look wins over the next roll held
                // in Current.
                look = ShameState.CurrentProfileId == ShameState.LocalProfileId()
                    ? (ShameState.DeathLook ?? ShameState.Current)
                    : null;
            }
            else
            {
                look = ShameSync.TryRead(_nview, _remote) ? _remote : null;
            }
            return look is { HasColor: true } ? look : null;
        }

        /// <summary>
        /// Lower-case fragments of unarmoured texture names, matched as substrings by the fallback
        /// in HasRealArmour.
        /// </summary>
        static readonly string[] UnarmouredLegsTextures =
        {
            "playercharacter_maleunderwear", "playercharacter_femaleunderwear", "startingragslegs"
        };
        static readonly string[] UnarmouredChestTextures =
        {
            "player_armor_none", "playercharacter_femaleunderwear", "startingragschest"
        };

        /// <summary>
        /// Real armour in either slot is enough to suppress the look.
        /// </summary>
        private bool HasRealArmour(Texture legsTex, Texture chestTex)
        {
            if (_vis != null && _legItemField != null && _chestItemField != null)
            {
                // An unset item reads as empty, and so as no armour.
                var legItem = _legItemField.GetValue(_vis) as string ?? "";
                var chestItem = _chestItemField.GetValue(_vis) as string ?? "";
                // female characters start in female rags, and rags are no armour
                return !IsRagsOrEmpty(legItem) || !IsRagsOrEmpty(chestItem);
            }
            // fallback for anyone who loads this without an equipped model
            return !MatchesAny(legsTex?.name, UnarmouredLegsTextures)
                || !MatchesAny(chestTex?.name, UnarmouredChestTextures);
        }

        private static bool IsRagsOrEmpty(string item) =>
            string.IsNullOrEmpty(item) || item.ToLowerInvariant().Contains("rags");

        private static bool MatchesAny(string name, string[] patterns)
        {
            if (string.IsNullOrEmpty(name)) return true; // no handle to judge by — stay out of the way
            var n = name.ToLowerInvariant();
            foreach (var p in patterns)
                if (n.Contains(p)) return true;
            return false;
        }

        // neither the bare chest nor the starting rags top gets the chest treatment
        static bool ChestEligible(Texture src)
        {
            // Expects a non-null texture; UpdateSlot only calls this after checking its source.
            var n = src.name.ToLowerInvariant();
            return !n.Contains("armor_none") && !n.Contains("startingrags");
        }

        /// <summary>
        /// The body renderer is found once, from VisEquipment's body model field or else the first
        /// child renderer whose shared material has _LegsTex, and is then reused.
        /// </summary>
        private Material GetBodyMaterial()
        {
            if (_body == null && _vis != null && _bodyModelField != null)
                _body = _bodyModelField.GetValue(_vis) as Renderer;
            if (_body == null)
            {
                foreach (var r in GetComponentsInChildren<Renderer>(true))
                    if (r.sharedMaterial != null && r.sharedMaterial.HasProperty("_LegsTex")) { _body = r; break; }
            }
            if (_body == null) return null;
            var m = _body.material; // instanced; _LegsTex unique to Valheim/Player
            return m != null && m.HasProperty("_LegsTex") ? m : null;
        }

        /// <summary>
        /// Runs after the frame's Update calls, so equipment changes made during the frame are
        /// already in place.
        /// </summary>
        private void LateUpdate()
        {
            TextureTinter.Sweep();
            if (!_isPreview && _player != null && _player == Player.m_localPlayer) DevCycler.Tick(_player);
            var mat = GetBodyMaterial();
            if (mat == null) return;

            var legsCur = mat.GetTexture("_LegsTex");
            var chestCur = mat.HasProperty("_ChestTex") ? mat.GetTexture("_ChestTex") : null;

            // Only non-null textures update the sources, so an empty slot keeps the last one seen.
            if (legsCur != null) _legsSource = TextureTinter.SourceOf(legsCur);
            if (chestCur != null) _chestSource = TextureTinter.SourceOf(chestCur);

            var look = Resolve();
            // undies and cloth are both source textures — the cloth filter is what keeps the tint off real armour
            if (look != null && HasRealArmour(_legsSource, _chestSource)) look = null;

            bool female = IsFemale();
            // Hide/show the equipped leg item
            UpdateLegMeshes(look);
            UpdateSlot(mat, "_LegsTex", legsCur, _legsSource, false, look, female);
            // The chest is handled only when the material has that property.
            if (mat.HasProperty("_ChestTex"))
                UpdateSlot(mat, "_ChestTex", chestCur, _chestSource, true, look, female);
        }

        /// <summary>
        /// Puts the source back when there is no look, or when an ineligible chest would get only a
        /// Classic or naked look; otherwise it asks TextureTinter for a tinted copy.
        /// </summary>
        static void UpdateSlot(Material mat, string prop, Texture current, Texture source,
                               bool chest, ShameRecord look, bool female)
        {
            if (source == null) return;
            // Legs are always eligible; a bare or rags chest is not, but a non-Classic, non-naked
            // style still gets tinted there.
            bool eligible = !chest || ChestEligible(source);
            bool tinted = look != null && !look.Naked && look.Style != UndieStyle.Classic;

            if (look == null || (!eligible && !tinted))
            {
                if (current != source) mat.SetTexture(prop, source);
                return;
            }

            // The slot's tiling goes to the tinter packed as scale x, scale y, offset x, offset y.
            var scale = mat.GetTextureScale(prop);
            var offset = mat.GetTextureOffset(prop);
            var tiling4 = new Vector4(scale.x, scale.y, offset.x, offset.y);

            // _loggedST is static, so each property is logged once per process across all players.
            if (!_loggedST.Contains(prop))
            {
                _loggedST.Add(prop);
                LoinclothOfShamePlugin.Log?.LogInfo(
                    $"{prop}: scale {scale}, offset {offset}, texture '{source.name}' {source.width}x{source.height}");
            }

            var tex = TextureTinter.GetTinted(source, chest, look, female, eligible, tiling4);
            // A null result leaves the current texture in place.
            if (tex != null && tex != current) mat.SetTexture(prop, tex);
        }

        /// <summary>
        /// Puts the recorded source textures back on the body's material; if the body renderer was
        /// never found, nothing happens.
        /// </summary>
        private void OnDestroy()
        {
            if (_body == null) return;
            var mat = _body.sharedMaterial;
            if (mat == null) return;
            if (_legsSource != null && mat.HasProperty("_LegsTex"))
                mat.SetTexture("_LegsTex", _legsSource);
            if (_chestSource != null && mat.HasProperty("_ChestTex"))
                mat.SetTexture("_ChestTex", _chestSource);
        }

        /// <summary>
        /// Property names UpdateSlot has already logged.
        /// </summary>
        private static readonly HashSet<string> _loggedST = new HashSet<string>();
    }
}
