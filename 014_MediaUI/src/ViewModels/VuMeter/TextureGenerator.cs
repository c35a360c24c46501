/*
 * Draws two same-sized horizontal LED strips for a VU meter: a dark one with every LED in its off
 * colour on black, and a light one with every LED lit and framed by its off colour. The
 * constructor sizes the strip from the total LED count of all zones, maps each LED position to its
 * zone, paints two BGR byte buffers and wraps them as frozen Bgr24 bitmaps. GetLedZoneByPos then
 * tells which zone an LED index falls in.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Color = System.Drawing.Color;

namespace MediaUI.ViewModels.VuMeter
{
    public class TextureGenerator
    {
        private const int BYTES_PER_PIXEL = 3;

        private readonly int width;
        private readonly int height;
        private readonly byte[] lightTextureData;
        private readonly byte[] darkTextureData;
        private readonly List<LedZone> ledZones;
        private readonly int ledFullHeight;
        private readonly int ledFullWidth;
        private List<Rectangle> ledRectangles;
        private List<Rectangle> frontRectangles;
        private List<LedZone> ledZonesLookup;
        private readonly Color backColor = Color.Black;
        /// <summary>
        /// Field initializers run before the constructor, so these are always 1, 4 and 1 when the
        /// textures are built; changing them later has no effect on the bitmaps.
        /// </summary>
        public int ledWidth = 1;
        public int ledHeight = 4;
        public int ledSpace = 1;

        public int Height
        {
            get { return height; }
        }

        public int Width
        {
            get { return width; }
        }

        public int LedCount { get; private set; }

        public TextureGenerator(List<LedZone> ledZones)
        {
            if (ledZones == null) throw new ArgumentNullException("ledZones");

            this.ledZones = ledZones;
            LedCount = ledZones.Select(lz => lz.Count).Sum();
            ledFullHeight = ledHeight + 2*ledSpace;
            ledFullWidth = ledWidth + 2*ledSpace;
            // Each LED takes its width plus one gap, with one extra leading gap: for the 36+20+16
            // = 72 LEDs in VuLineViewModel.LedZones, width = 72*2+1 = 145 and height = 4+2*1 = 6.
            width = LedCount*(ledWidth + ledSpace) + ledSpace;
            height = ledFullHeight;
            // Three bytes per pixel with no row padding, e.g. 6*145*3 = 2610 bytes.
            lightTextureData = new byte[height*width*BYTES_PER_PIXEL];
            darkTextureData = new byte[height*width*BYTES_PER_PIXEL];
            InitRectangles();
            InitTexturesData();
            LightTexture = GenerateImage(lightTextureData);
            DarkTexture = GenerateImage(darkTextureData);
            LightTexture.Freeze();
            DarkTexture.Freeze();
        }

        public LedZone GetLedZoneByPos(int pos)
        {
            // Returns null for any position outside 0 to LedCount-1.
            if (pos < 0 || pos >= ledZonesLookup.Count) return null;
            return ledZonesLookup[pos];
        }

        public BitmapSource LightTexture { get; private set; }
        public BitmapSource DarkTexture { get; private set; }

        private void InitTexturesData()
        {
            FillTextureRect(darkTextureData, new Rectangle(0, 0, width, height), backColor);
            for (int i = 0; i < LedCount; i++)
            {
                FillTextureRect(darkTextureData, ledRectangles[i], ledZonesLookup[i].OffColor);
                var rect = ledRectangles[i];
                // The frame extends one gap beyond the LED on every side, so neighbouring frames
                // overlap on the shared gap and the later LED's off colour is painted last there.
                var backRect = new Rectangle(rect.X - ledSpace, rect.Y - ledSpace, ledFullWidth, ledFullHeight);
                FillTextureRect(lightTextureData, backRect, ledZonesLookup[i].OffColor);
                FillTextureRect(lightTextureData, rect, ledZonesLookup[i].OnColor);
            }
        }

        private void InitRectangles()
        {
            ledRectangles = new List<Rectangle>();
            frontRectangles = new List<Rectangle>();
            ledZonesLookup = new List<LedZone>();
            int zi = 0;
            // ledZones[0] is read directly, so an empty zone list throws here.
            int maxLedPos = ledZones[zi].Count - 1;
            for (int i = 0; i < LedCount; i++)
            {
                // e.g. i = 2 gives left = 1 + 2*2 = 5.
                int ledL = ledSpace + i*(ledWidth + ledSpace);
                int ledT = ledSpace;
                // Width from the left edge through the end of LED i plus its trailing gap, e.g. i
                // = 0 gives 3.
                int frontW = (i + 1)*(ledWidth + ledSpace) + ledSpace;
                int frontH = ledHeight;

                // Moves to the next zone once i passes the running total: with counts 36, 20, 16,
                // LEDs 0–35 get zone 0, 36–55 zone 1 and 56–71 zone 2.
                if (maxLedPos < i)
                {
                    zi++;
                    maxLedPos += ledZones[zi].Count;
                }
                ledZonesLookup.Add(ledZones[zi]);
                frontRectangles.Add(new Rectangle(0,
                    0, frontW,
                    frontH));
                ledRectangles.Add(new Rectangle(
                    ledL, ledT,
                    ledWidth, ledHeight));
            }
        }

        private void FillTextureRect(byte[] texture, Rectangle rect, Color color)
        {
            for (int ix = 0; ix < rect.Width; ix++)
            {
                for (int iy = 0; iy < rect.Height; iy++)
                {
                    SetColor(texture, color, rect.Left + ix, rect.Top + iy);
                }
            }
        }

        private void SetColor(byte[] texture, Color color, int x, int y)
        {
            // Row-major with rows width*3 bytes long, matching the stride used in GenerateImage.
            int pos = (x + y*width)*BYTES_PER_PIXEL;
            // Blue, green, red order is the byte layout of Bgr24.
            texture[pos++] = color.B;
            texture[pos++] = color.G;
            texture[pos] = color.R;
        }

        private BitmapSource GenerateImage(byte[] bytes)
        {
            PixelFormat format = PixelFormats.Bgr24;
            // Bgr24 is 24 bits, so stride = 3*width, e.g. 435 bytes for 145 pixels.
            int stride = format.BitsPerPixel/8*width;
            var bs = BitmapSource.Create(width, height, 96, 96,
                format, null, bytes, stride);
            bs.Freeze();
            return bs;
        }
    }
}
