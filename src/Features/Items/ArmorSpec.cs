/*
 * Reads two embedded JSON sidecars into static tables the first time anything is queried: armour
 * pieces, materials, texture import settings, kit donors and class tints. It also reads a third,
 * optional repaint sidecar into a RepaintConstants object. Every query calls Load() first, so
 * callers need no set-up order, and the read is attempted only once per session. Pieces come only
 * from attach keys that match the chosen-name pattern, and each piece must map every slot to a
 * known material. A parse failure clears only the piece list and leaves Ready false; tables
 * already filled keep their entries.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;
using UnityEngine;
using CalneVio.Core;

namespace CalneVio.Features.Items
{
    // The per-class armour's shape and materials, read from the embedded sidecars:
    // `armor_attach.json` (how each chosen piece attaches to the player rig, plus the kits'
    // base donors) and `armor_materials.json` (per-material albedo/normal/metal-mask/emission
    // map, `_MainTex_ST`, colour/emission, gloss, and the per-class palette tints).
    //
    // Load() validates, and turns the whole set off (`Ready` false) on any mismatch: a class
    // then keeps the tinted vanilla look.
    internal static class ArmorSpec
    {
        internal const string AttachResource = "Runic.Data.armor_attach.json";
        internal const string MaterialsResource = "Runic.Data.armor_materials.json";
        /// <summary>
        /// Optional: its absence leaves Repaint null without affecting Ready. A malformed repaint
        /// file throws inside Load's try, though, and so turns Ready off.
        /// </summary>
        internal const string RepaintResource = "Runic.Data.armor_repaint.json";

        // Resource name prefixes of the embedded armour textures and masks.
        internal const string TexPrefix = "Runic.ArmorTex.";
        internal const string MaskPrefix = "Runic.ArmorMask.";

        // One chosen piece of armor_attach.json: a child under a bone of the player rig.
        internal sealed class Piece
        {
            public string Name;         // e.g. "Mage_T1_helmet"
            /// <summary>
            /// Class and Tier are parsed from the regex groups of Name, so Tier is always 1 to 4.
            /// </summary>
            public RunicClass Class;
            public int Tier;
            public string Part;         // helmet | belt | gorget | mantle_l … bracer_r
            public string WornWith;     // the set this piece is worn with
            public string Bone;         // the `parent` bone; helmets use "Helmet_attach"
            public bool IsHelmet => Part == "helmet";
            /// <summary>
            /// For "Mage_T1_helmet" this yields "Mage_T1_helmet_Model".
            /// </summary>
            public string Prefab => Name + "_Model";
            public Vector3 Position;    // localPosition (relative to Bone)
            public Quaternion Rotation; // localRotation
            public Vector3 Scale;       // localScale
            public string[] Slots;      // material slot order
            /// <summary>
            /// Parallel to Slots and of the same length. Load() checks that every entry is a key of
            /// Materials, and throws otherwise.
            /// </summary>
            public string[] MaterialKeys; // material key per slot
            /// <summary>
            /// 0 when the attach entry has no tris value.
            /// </summary>
            public int Tris;
        }

        /// <summary>
        /// Load() fills missing fields with defaults: ST (1,1), Color white, Emission black,
        /// Metallic 0, Glossiness 0.4, and MetalGloss equal to Glossiness.
        /// </summary>
        internal sealed class MaterialDef
        {
            public string Key;
            /// <summary>
            /// EmissionMap is kept only when it names an entry of the textures table. Albedo,
            /// Normal and MetalMask are copied as given, without that check.
            /// </summary>
            public string Albedo, Normal, MetalMask, EmissionMap; // texture names or null
            public Vector2 ST;    // _MainTex_ST
            public Vector3 Color, Emission; // colour/emission RGB
            public float Metallic, Glossiness, MetalGloss; // _Metallic/_Glossiness + _MetalGloss
        }

        // How one texture is imported: colour space, normal map, filter and size.
        internal sealed class TextureDef
        {
            public string Name;
            /// <summary>
            /// Set from a case-insensitive prefix of the import string, so an import value starting
            /// with neither prefix leaves both false.
            /// </summary>
            public bool Srgb, Normal;      // colour space / normal-map import
            public FilterMode Filter;      // point or bilinear
            /// <summary>
            /// Both stay 0 when the entry has no size array.
            /// </summary>
            public int W, H;
        }

        // `<Class>_T<n>_<part>`: the names of the chosen pieces.
        static readonly Regex Chosen = new Regex(
            @"^(Mage|SpellSword|Paladin)_T([1-4])_(helmet|belt|gorget|(?:mantle|pauldron|tasset|bracer)_[lr])$");

        /// <summary>
        /// Filled in attach-file order; cleared if Load() throws.
        /// </summary>
        static readonly List<Piece> _pieces = new List<Piece>();
        static readonly Dictionary<string, MaterialDef> _materials = new Dictionary<string, MaterialDef>();
        static readonly Dictionary<string, TextureDef> _textures = new Dictionary<string, TextureDef>();
        /// <summary>
        /// Kit key of the form "&lt;Class&gt;_T&lt;tier&gt;", as built by Key(), mapped to its base
        /// donor names.
        /// </summary>
        static readonly Dictionary<string, string[]> _kits = new Dictionary<string, string[]>();
        /// <summary>
        /// Keyed by the class_palette key. Tint() looks it up by RunicClass.ToString(), so the JSON
        /// keys must match the enum names.
        /// </summary>
        static readonly Dictionary<string, Vector3> _tints = new Dictionary<string, Vector3>();
        /// <summary>
        /// _tried makes Load() run once; _ok is the value Ready reports.
        /// </summary>
        static bool _tried, _ok;
        /// <summary>
        /// Stays null unless the repaint sidecar is present, reports mask format version 2, and
        /// reads without error.
        /// </summary>
        static RepaintConstants _repaint;

        // --- queries ----------------------------------------------------------------

        /// <summary>The per-class palette tint; null = no tint.</summary>
        internal static Color? Tint(RunicClass c)
        {
            Load();
            Vector3 t;
            // A class missing from class_palette, or whose entry has no tint array, gives null.
            // Otherwise the RGB becomes a Color with full alpha.
            return _tints.TryGetValue(c.ToString(), out t) ? (Color?)new Color(t.x, t.y, t.z) : null;
        }

        /// <summary>
        /// Each accessor runs Load() and then returns the shared static collection itself, so the
        /// first access from anywhere triggers the read.
        /// </summary>
        internal static IReadOnlyList<Piece> Pieces { get { Load(); return _pieces; } }
        internal static IReadOnlyDictionary<string, MaterialDef> Materials { get { Load(); return _materials; } }
        internal static IReadOnlyDictionary<string, TextureDef> Textures { get { Load(); return _textures; } }
        internal static RepaintConstants Repaint { get { Load(); return _repaint; } }
        /// <summary>True when both sidecars parsed and validated; false = keep the base armour.</summary>
        internal static bool Ready { get { Load(); return _ok; } }
        /// <summary>
        /// Key(RunicClass.Mage, 2) gives "Mage_T2", the form KitDonors uses to look up _kits.
        /// </summary>
        internal static string Key(RunicClass c, int tier) { return c + "_T" + tier; }

        /// <summary>
        /// Linear scan over all pieces that returns a new list on each call. The list is empty when
        /// nothing matches or when loading failed. wornWith is compared by ordinal string equality.
        /// </summary>
        internal static List<Piece> PiecesFor(RunicClass c, int tier, string wornWith)
        {
            List<Piece> l = new List<Piece>();
            foreach (Piece p in Pieces)
                if (p.Class == c && p.Tier == tier && p.WornWith == wornWith)
                    l.Add(p);
            return l;
        }

        // The kit's base donors; null when the kit has none.
        internal static string[] KitDonors(RunicClass c, int tier)
        {
            Load();
            string[] d;
            // Returns the stored array itself, not a copy.
            return _kits.TryGetValue(Key(c, tier), out d) ? d : null;
        }

        // --- IO -----------------------------------------------------------------------

        internal static byte[] Bytes(string resource)
        {
            // Reads the whole manifest resource into a buffer sized from the stream length. It
            // loops because Read may return fewer bytes than asked. The result is null when the
            // resource is absent.
            using (Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream(resource))
            {
                if (s == null) return null;
                byte[] b = new byte[s.Length];
                int o = 0;
                while (o < b.Length)
                {
                    int n = s.Read(b, o, b.Length - o);
                    // A zero or negative read means the stream ended early. The loop stops, and
                    // the length check below turns the partial buffer into null.
                    if (n <= 0) break;
                    o += n;
                }
                return o == b.Length ? b : null;
            }
        }

        static JObject Json(string resource)
        {
            byte[] b = Bytes(resource);
            // A missing resource gives null rather than an exception. Invalid JSON still throws
            // from JObject.Parse, and Load() catches that.
            return b != null ? JObject.Parse(Encoding.UTF8.GetString(b)) : null;
        }

        static Vector3 V3(JToken t, Vector3 dflt = default(Vector3))
        {
            JArray a = t as JArray;
            // Anything but an array of at least three elements yields dflt. For example, [0.2,
            // 0.4] gives the default, while [1, 2, 3, 4] uses only the first three values.
            return a != null && a.Count >= 3 ? new Vector3((float)a[0], (float)a[1], (float)a[2]) : dflt;
        }

        static void Load()
        {
            if (_tried) return;
            // Set before any work, so a throwing or incomplete load is never attempted again;
            // later queries see whatever the tables hold by then.
            _tried = true;
            try
            {
                JObject attach = Json(AttachResource), mats = Json(MaterialsResource);
                // Without either sidecar, Ready stays false and no exception is raised.
                if (attach == null || mats == null)
                {
                    Plugin.Log.LogWarning("Runic: the class armour data ('" + AttachResource +
                        "' / '" + MaterialsResource + "') is not embedded: the armour keeps the " +
                        "tinted vanilla look.");
                    return;
                }

                // The palette is optional, and entries whose tint is not an array are skipped.
                JObject pal = mats["class_palette"] as JObject;
                if (pal != null)
                    foreach (KeyValuePair<string, JToken> p in pal)
                    {
                        JObject e = p.Value as JObject;
                        if (e != null && e["tint"] is JArray) _tints[p.Key] = V3(e["tint"]);
                    }

                // The textures, materials and pieces sections are effectively required. A missing
                // textures or materials section makes the cast or the foreach throw, and the catch
                // turns that into Ready false.
                JObject textures = (JObject)mats["textures"];
                foreach (KeyValuePair<string, JToken> t in textures)
                {
                    JObject j = (JObject)t.Value;
                    // A missing import string becomes empty, so neither Srgb nor Normal is set.
                    string imp = (string)j["import"] ?? "";
                    JArray size = j["size"] as JArray;
                    _textures[t.Key] = new TextureDef {
                        Name = t.Key,
                        Srgb = imp.StartsWith("sRGB", StringComparison.OrdinalIgnoreCase),
                        Normal = imp.StartsWith("normal", StringComparison.OrdinalIgnoreCase),
                        Filter = (string)j["filter"] == "point" ? FilterMode.Point : FilterMode.Bilinear,
                        W = size != null ? (int)size[0] : 0, H = size != null ? (int)size[1] : 0 };
                }

                // Materials are read after textures because a material's emission map is kept only
                // if it names a texture already read.
                foreach (KeyValuePair<string, JToken> m in (JObject)mats["materials"])
                {
                    JObject j = (JObject)m.Value;
                    string em = (string)j["emission_map"];
                    JArray st = j["ST"] as JArray;
                    // The gloss default also becomes MetalGloss when metal_gloss is absent.
                    float gloss = (float?)j["glossiness"] ?? 0.4f;
                    _materials[m.Key] = new MaterialDef {
                        Key = m.Key, Albedo = (string)j["albedo"], Normal = (string)j["normal"],
                        MetalMask = (string)j["metal_mask"], EmissionMap = em != null && _textures.ContainsKey(em) ? em : null,
                        ST = st != null ? new Vector2((float)st[0], (float)st[1]) : Vector2.one,
                        Color = V3(j["color"], Vector3.one), Emission = V3(j["emission_color"]),
                        Metallic = (float?)j["metallic"] ?? 0f, Glossiness = gloss,
                        MetalGloss = (float?)j["metal_gloss"] ?? gloss };
                }

                // A missing pieces section is tolerated here by the null-conditional lookup below.
                // The first chosen piece then throws "no entry" instead.
                JObject pieces = (JObject)mats["pieces"];
                // Iterates every top-level key of the attach file. Keys that don't match the
                // pattern, such as _kits, are skipped.
                foreach (KeyValuePair<string, JToken> kp in attach)
                {
                    Match m = Chosen.Match(kp.Key);
                    if (!m.Success) continue; // not a chosen piece
                    JObject d = (JObject)kp.Value;
                    string[] slots = ((JArray)d["slots"]).ToObject<string[]>();

                    // Every slot must resolve to a known material.
                    JObject pp = pieces?[kp.Key]?["slots"] as JObject;
                    if (pp == null) throw new InvalidDataException(kp.Key + ": no entry in armor_materials.json pieces");
                    string[] keys = new string[slots.Length];
                    for (int i = 0; i < slots.Length; i++)
                    {
                        // Each slot name looks up its material key in the matching pieces entry. A
                        // slot with no entry, or with a key not in the materials table, throws,
                        // and a single throw discards every piece.
                        keys[i] = (string)pp[slots[i]];
                        if (keys[i] == null || !_materials.ContainsKey(keys[i]))
                            throw new InvalidDataException(kp.Key + ": slot " + slots[i] + " has no material (" + (keys[i] ?? "none") + ")");
                    }
                    // localRotation must hold four numbers in x, y, z, w order, the order of the
                    // Quaternion constructor. A missing or shorter array throws.
                    JArray lr = (JArray)d["localRotation"];
                    string part = m.Groups[3].Value;
                    _pieces.Add(new Piece {
                        Name = kp.Key, Class = (RunicClass)Enum.Parse(typeof(RunicClass), m.Groups[1].Value),
                        Tier = int.Parse(m.Groups[2].Value), Part = part,
                        WornWith = (string)d["worn_with"] ?? throw new InvalidDataException(kp.Key + ": no worn_with"),
                        Bone = part == "helmet" ? "Helmet_attach" : (string)d["parent"],
                        Position = V3(d["localPosition"]),
                        Rotation = new Quaternion((float)lr[0], (float)lr[1], (float)lr[2], (float)lr[3]),
                        Scale = V3(d["localScale"], Vector3.one), Slots = slots, MaterialKeys = keys,
                        Tris = (int?)d["tris"] ?? 0 });
                }

                // Kits are optional, but each listed kit must carry a base_donors array, or the
                // cast throws.
                JObject kits = attach["_kits"] as JObject;
                if (kits != null)
                    foreach (KeyValuePair<string, JToken> k in kits)
                        _kits[k.Key] = ((JArray)k.Value["base_donors"]).ToObject<string[]>();
                // A piece count other than 60 is only a warning.
                if (_pieces.Count != 60)
                    Plugin.Log.LogWarning("Runic: armor_attach.json lists " + _pieces.Count + " chosen armour pieces (expected 60).");
                // Ready becomes true with any nonzero piece count.
                _ok = _pieces.Count > 0;

                // Runs inside the same try, so a malformed repaint file lands in the catch below
                // and turns Ready off.
                LoadRepaint();
                RunicConfig.LogDebug("Items: class armour data: " + _pieces.Count + " pieces, " +
                    _materials.Count + " materials, " + _textures.Count + " textures, " +
                    "repaint " + (_repaint != null ? "v2 masks" : "MISSING") + ".");
            }
            catch (Exception e)
            {
                // Only the piece list is cleared. Materials, textures, tints and kits read so far
                // stay filled, but Ready reports false.
                _pieces.Clear();
                _ok = false;
                Plugin.Log.LogWarning("Runic: the class armour data could not be read - the armour " +
                    "keeps the tinted vanilla look. " + e.Message);
            }
        }

        // The runtime constants and tables of the repaint sidecar (mask format v2); when it is
        // missing or of another version, _repaint stays null.
        static void LoadRepaint()
        {
            // Invalid JSON throws from here up to Load's catch. A missing resource gives null and
            // takes the warning path below.
            JObject doc = Json(RepaintResource);
            JObject r = doc?["runtime"] as JObject;
            // A missing mask_format or version reads as null, which is not 2, so it is treated
            // like another version.
            if (r == null || (int?)doc["mask_format"]?["version"] != 2)
            {
                Plugin.Log.LogWarning("Runic: '" + RepaintResource + "' is missing or not mask " +
                    "format v2: the armour base layer keeps the tinted vanilla look.");
                return;
            }
            // Every field here, and those set below except accent_emission_strength, is required.
            // A missing one throws on the cast and ends up in Load's catch.
            RepaintConstants rc = new RepaintConstants {
                Size = (int)r["size"], Fine = (float)r["fine"], Soft = (float)r["soft"],
                GrainClamp = (float)r["grain_clamp"], ShadeMin = (float)r["shade_clamp"][0],
                ShadeMax = (float)r["shade_clamp"][1], BlurLow = (int)r["blur_low"],
                BlurFine = (int)r["blur_fine"], BlurSteel = (int)r["blur_steel"],
                SteelGrain = (float)r["steel_grain"] };
            rc.Steel = V3(r["steel"]);
            rc.AccentShadeMin = (float)r["accent_shade"][0];
            rc.AccentShadeMax = (float)r["accent_shade"][1];
            rc.EdgeFactor = (float)r["edge_factor"];
            rc.RefFloor = (float)r["ref_floor"];
            rc.RefDefault = (float)r["ref_default"];
            // The only runtime value with a default, 2.0.
            rc.AccentEmissionStrength = (float?)r["accent_emission_strength"] ?? 2.0f;
            // class_colours, fur_tone, sleeve_colour and accent_glow must all be present as
            // objects.
            foreach (KeyValuePair<string, JToken> p in (JObject)r["class_colours"])
            {
                Dictionary<string, Vector3> f = new Dictionary<string, Vector3>();
                foreach (KeyValuePair<string, JToken> c in (JObject)p.Value)
                    if (c.Value is JArray) f[c.Key] = V3(c.Value);
                rc.ClassColours[p.Key] = f;
            }
            foreach (KeyValuePair<string, JToken> p in (JObject)r["fur_tone"])
                rc.FurTone[p.Key] = V3(p.Value);
            foreach (KeyValuePair<string, JToken> p in (JObject)r["sleeve_colour"])
                rc.SleeveColour[p.Key] = (string)p.Value;
            foreach (KeyValuePair<string, JToken> p in (JObject)r["accent_glow"])
                rc.AccentGlow[p.Key] = V3(p.Value);
            // Scans every top-level entry of the document, not only runtime. Any object carrying a
            // base_texture is recorded under its own key.
            foreach (KeyValuePair<string, JToken> donor in doc)
            {
                JObject d = donor.Value as JObject;
                if (d != null && d["base_texture"] != null)
                    rc.BodyBaseTexture[donor.Key] = (string)d["base_texture"];
            }
            JObject ex = doc["extras"] as JObject;
            if (ex != null)
                foreach (KeyValuePair<string, JToken> e in ex)
                    rc.ExtraMasks.Add(e.Key.Split('|')[0] + "|" + (string)e.Value["texture"]);
            // Assigned only after every table is filled, so a throw above leaves _repaint null.
            _repaint = rc;
        }

        // The runtime constants and classification tables read from the repaint sidecar.
        internal sealed class RepaintConstants
        {
            /// <summary>
            /// Copied straight from the runtime object. ShadeMin/ShadeMax and
            /// AccentShadeMin/AccentShadeMax are the two elements of the shade_clamp and
            /// accent_shade arrays.
            /// </summary>
            public int Size, BlurLow, BlurFine, BlurSteel;
            public float Fine, Soft, GrainClamp, ShadeMin, ShadeMax, SteelGrain;
            public float AccentShadeMin, AccentShadeMax, EdgeFactor, RefFloor, RefDefault;
            public float AccentEmissionStrength;
            public Vector3 Steel;
            /// <summary>
            /// Class key, then colour name, then RGB, from class_colours.
            /// </summary>
            public readonly Dictionary<string, Dictionary<string, Vector3>> ClassColours =
                new Dictionary<string, Dictionary<string, Vector3>>();
            public readonly Dictionary<string, Vector3> FurTone = new Dictionary<string, Vector3>();
            public readonly Dictionary<string, string> SleeveColour = new Dictionary<string, string>();
            public readonly Dictionary<string, Vector3> AccentGlow = new Dictionary<string, Vector3>();
            /// <summary>
            /// Top-level document key mapped to its base_texture name.
            /// </summary>
            public readonly Dictionary<string, string> BodyBaseTexture = new Dictionary<string, string>();
            /// <summary>
            /// "prefix|texture" strings built from the extras section.
            /// </summary>
            public readonly HashSet<string> ExtraMasks = new HashSet<string>();
        }
    }
}
