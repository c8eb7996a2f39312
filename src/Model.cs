/*
 * Collects per-bone meshes and per-palette colour and texture sets in a builder, checks them, and
 * turns them into a model that draws each bone's mesh with that bone's transform from a skeleton.
 * Bones are indexed 0..15 on both sides, and a bone may reuse another bone's mesh object. Palettes
 * must be registered with no gaps before Build, and each must hold exactly SlotCount colours,
 * because triangles pick their colour by slot.
 */
using System;
using UnityEngine;

namespace InternetCafeIdle
{
    /// <summary>
    /// A modelled character: shared meshes and palettes, producing a Draw given a skeleton.
    /// </summary>
    public sealed class FatalFightModel
    {
        public readonly FatalFightBody Body;
        /// <summary>One mesh per bone, null where a bone has no geometry.</summary>
        public readonly FatalFightMesh[] Pieces;
        public readonly Color32[][] Palettes;
        /// <summary>
        /// Sum of the piece meshes' triangle counts, taken at construction. A mesh shared by two
        /// bones is counted once per bone, and triangles added afterwards are not counted.
        /// </summary>
        public readonly int TriangleCount;
        /// <summary>Optional per-palette texture set: Textures[paletteIndex][textureSlot], null where a
        /// palette uses none.</summary>
        public readonly FatalFightTexture[][] Textures;

        internal FatalFightModel(FatalFightBody body, FatalFightMesh[] pieces, Color32[][] palettes,
                                 FatalFightTexture[][] textures)
        {
            Body = body;
            Pieces = pieces;
            Palettes = palettes;
            Textures = textures;
            int t = 0;
            for (int i = 0; i < pieces.Length; i++) if (pieces[i] != null) t += pieces[i].TriCount;
            TriangleCount = t;
        }

        public int PaletteCount { get { return Palettes.Length; } }

        public void Draw(FatalFightRaster raster, FatalFightSkeleton skeleton, int palette)
        {
            // A palette index outside the registered range falls back to palette 0; for example, 5
            // with three palettes draws palette 0. The texture set is null when none was
            // registered at that index.
            int index = palette < 0 || palette >= Palettes.Length ? 0 : palette;
            Color32[] colors = Palettes[index];
            FatalFightTexture[] set = Textures != null && index < Textures.Length ? Textures[index] : null;
            // Walks the 16 bone slots the builder allocates and draws each mesh with the matching
            // skeleton bone transform, so a shared mesh is drawn once for every bone that uses it.
            for (int b = 0; b < 16; b++)
            {
                FatalFightMesh mesh = Pieces[b];
                if (mesh != null)
                    FatalFightMesh.Draw(raster, mesh, skeleton.Bones[b], colors, set);
            }
        }
    }

    public sealed class FatalFightModelBuilder
    {
        public readonly FatalFightBody Body;
        public readonly int SlotCount;
        private readonly FatalFightMesh[] pieces = new FatalFightMesh[16];
        private Color32[][] palettes = new Color32[0][];
        private FatalFightTexture[][] textures;

        public FatalFightModelBuilder(FatalFightBody body, int slotCount)
        {
            Body = body;
            SlotCount = slotCount;
        }

        public FatalFightMesh Piece(int bone)
        {
            if (pieces[bone] == null) pieces[bone] = new FatalFightMesh();
            return pieces[bone];
        }

        /// <summary>
        /// Points bone at the same mesh object as fromBone, creating that mesh first if needed, so
        /// geometry added through either bone appears on both.
        /// </summary>
        public void Share(int bone, int fromBone) { pieces[bone] = Piece(fromBone); }

        /// <summary>Registers palette i as a whole block of colours indexed by triangle slot.</summary>
        public void Palette(int index, params Color32[] colors)
        {
            if (colors.Length != SlotCount)
                throw new ArgumentException("palette " + index + " has " + colors.Length +
                                            " colours, expected " + SlotCount);
            // Growing the array leaves any lower unregistered indices null, and Build rejects
            // those.
            if (index >= palettes.Length) Array.Resize(ref palettes, index + 1);
            palettes[index] = colors;
        }

        /// <summary>Registers palette i's texture set, indexed by the triangles' texture slots.</summary>
        public void TextureSet(int index, params FatalFightTexture[] set)
        {
            if (textures == null) textures = new FatalFightTexture[0][];
            if (index >= textures.Length) Array.Resize(ref textures, index + 1);
            textures[index] = set;
        }

        public FatalFightModel Build()
        {
            if (palettes.Length == 0) throw new InvalidOperationException("FatalFightModelBuilder: no palette");
            for (int i = 0; i < palettes.Length; i++)
                if (palettes[i] == null)
                    throw new InvalidOperationException("FatalFightModelBuilder: palette " + i + " missing");
            // Clone copies only the array of mesh references, so the model and the builder still
            // share the mesh objects themselves.
            return new FatalFightModel(Body, (FatalFightMesh[])pieces.Clone(), palettes, textures);
        }
    }
}
