using UnityEngine;

namespace HelbreathLauncher
{
    public partial class LauncherUI
    {
        /// <summary>
        /// The title plaque: the ink crops of its two layers side by side in the title strip,
        /// each PLAQUE_H tall and as wide as its ink rect's aspect makes it, PLAQUE_GAP apart,
        /// the pair centred on the window's width.
        /// </summary>
        private void BuildTitlePlaque()
        {
            Texture2D upper = LoadPlaqueLayer("Textures/title_plaque_upper");
            Texture2D lower = LoadPlaqueLayer("Textures/title_plaque_lower");
            // Without both layers no plaque is drawn.
            if (upper == null || lower == null) return;

            float upperW = PLAQUE_H * PLAQUE_UPPER_INK.width / PLAQUE_UPPER_INK.height;
            float lowerW = PLAQUE_H * PLAQUE_LOWER_INK.width / PLAQUE_LOWER_INK.height;
            float x = (W - upperW - PLAQUE_GAP - lowerW) / 2f;

            PlacePlaqueCrop("PlaqueUpper", upper, PLAQUE_UPPER_INK, x, PLAQUE_TOP, upperW, PLAQUE_H);
            PlacePlaqueCrop("PlaqueLower", lower, PLAQUE_LOWER_INK, x + upperW + PLAQUE_GAP, PLAQUE_TOP, lowerW, PLAQUE_H);
        }
    }
}
