/*
 * The skin page's model preview. It holds a 64×64 skin texture (the embedded default Steve or
 * Alex, or the user's own PNG) and paints a simple blocky figure from the texture's regions: head,
 * body, two arms 4 or 3 px wide and two legs. A 30 ms timer turns the figure about its vertical
 * axis; each part shows its front or back face and its side face, squeezed by the cosine and sine
 * of the angle. A custom skin is copied into the launcher's local data folder and loaded again,
 * with classic arms, when the control is created, so it survives a restart.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Windows.Forms;

namespace FendaNix.App
{
    sealed class SkinPreview : Control
    {
        readonly Timer rotation = new Timer { Interval = 30 };
        /// <summary>
        /// Turn angle in radians, kept within [0, 2π).
        /// </summary>
        float angle = 0.5f;
        Bitmap skin;

        public bool HasCustomSkin { get; private set; }
        public bool ArmsSlim { get; private set; }

        static string StoredSkinPath
        {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "FendaNix", "skin.png"); }
        }

        public SkinPreview()
        {
            SetStyle(ControlStyles.UserPaint |
                ControlStyles.ResizeRedraw |
                ControlStyles.AllPaintingInWmPaint |
                ControlStyles.OptimizedDoubleBuffer |
                ControlStyles.SupportsTransparentBackColor, true);
            skin = DefaultSkin(false);
            // A damaged stored file is ignored and the default skin stays.
            try { if (File.Exists(StoredSkinPath)) { skin = ReadSkin(StoredSkinPath); HasCustomSkin = true; } } catch { }
            rotation.Tick += delegate
            {
                angle += 0.03f;
                if (angle > (float)(Math.PI * 2.0)) angle -= (float)(Math.PI * 2.0);
                Invalidate();
            };
            rotation.Start();
        }

        /// <summary>
        /// Shows the default Steve (classic arms) or Alex (slim arms) skin and forgets the stored
        /// custom skin, so the next start shows the default one too.
        /// </summary>
        public void SetSkin(bool slim)
        {
            try { File.Delete(StoredSkinPath); } catch { }
            Replace(DefaultSkin(slim));
            HasCustomSkin = false;
            ArmsSlim = slim;
            Invalidate();
        }

        /// <summary>
        /// Changes only the arm width of the loaded custom skin.
        /// </summary>
        public void SetCustomArmStyle(bool slim)
        {
            if (!HasCustomSkin) return;
            ArmsSlim = slim;
            Invalidate();
        }

        /// <summary>
        /// Loads a 64×64 PNG, makes it the current skin with the arm style read from the image,
        /// and stores a copy for the next start. On any error the current skin stays.
        /// </summary>
        public void InstallCustomSkin(string path)
        {
            Bitmap loaded = ReadSkin(path);
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(StoredSkinPath));
                File.Copy(path, StoredSkinPath, true);
            }
            catch { loaded.Dispose(); throw; }
            Replace(loaded);
            HasCustomSkin = true;
            ArmsSlim = DetectSlim(loaded);
            Invalidate();
        }

        static Bitmap ReadSkin(string path)
        {
            Image image;
            try { image = Image.FromStream(new MemoryStream(File.ReadAllBytes(path))); }
            catch (Exception ex) when (!(ex is IOException) && !(ex is UnauthorizedAccessException)) { throw new InvalidDataException("Файл не является изображением PNG."); }
            using (image)
            {
                if (!image.RawFormat.Equals(ImageFormat.Png)) throw new InvalidDataException("Скин должен быть в формате PNG.");
                if (image.Width != 64 || image.Height != 64) throw new InvalidDataException("Скин должен быть размером 64×64 пикселя, а этот файл " + image.Width + "×" + image.Height + ".");
                return new Bitmap(image);
            }
        }

        /// <summary>
        /// In the 64×64 layout a slim arm is 3 px wide, so the 4th column of the right arm's back
        /// face (x 54–55, y 20–31) stays transparent.
        /// </summary>
        static bool DetectSlim(Bitmap texture)
        {
            for (int x = 54; x <= 55; x++)
                for (int y = 20; y <= 31; y++)
                    if (texture.GetPixel(x, y).A != 0) return false;
            return true;
        }

        static Bitmap DefaultSkin(bool slim)
        {
            using (Stream? stream = typeof(SkinPreview).Assembly.GetManifestResourceStream(slim ? "FendaNix.Skins.alex.png" : "FendaNix.Skins.steve.png"))
            {
                if (stream == null) return new Bitmap(64, 64);
                using (Image image = Image.FromStream(stream)) return new Bitmap(image);
            }
        }

        void Replace(Bitmap next)
        {
            Bitmap old = skin;
            skin = next;
            old.Dispose();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics graphics = e.Graphics;
            graphics.InterpolationMode = InterpolationMode.NearestNeighbor;
            graphics.PixelOffsetMode = PixelOffsetMode.Half;
            // One texture pixel is drawn as unit screen pixels; the 32 px tall figure fills about
            // 85% of the height.
            float unit = Math.Max(1f, Height * 0.85f / 32f);
            float cx = Width / 2f, top = (Height - 32f * unit) / 2f;
            float cos = (float)Math.Cos(angle), sin = (float)Math.Sin(angle);
            int arm = ArmsSlim ? 3 : 4;
            // Texture regions: front face x, y; side face x, y; width, height, depth; and the
            // part's offset from the body's centre line. Parts are drawn back to front.
            var parts = new[]
            {
                new Part(4, 20, 0, 20, 4, 12, 4, -2f, 20),
                new Part(20, 52, 16, 52, 4, 12, 4, 2f, 20),
                new Part(44, 20, 40, 20, arm, 12, 4, -4f - arm / 2f, 8),
                new Part(36, 52, 32, 52, arm, 12, 4, 4f + arm / 2f, 8),
                new Part(20, 20, 16, 20, 8, 12, 4, 0f, 8),
                new Part(8, 8, 0, 8, 8, 8, 8, 0f, 0)
            };
            foreach (Part part in parts)
            {
                float x = cx + part.Offset * unit * cos;
                float y = top + part.Top * unit;
                float front = part.Width * unit * Math.Abs(cos), side = part.Depth * unit * Math.Abs(sin);
                // The face toward the viewer is the front for cos > 0, else the back, which lies
                // past the side face and the front in the 64×64 layout.
                int faceX = cos >= 0 ? part.FrontX : part.FrontX + part.Width + part.Depth;
                float left = x - (front + side) / 2f;
                Blit(graphics, faceX, part.FrontY, part.Width, part.Height, sin >= 0 ? left + side : left, y, front, part.Height * unit);
                Blit(graphics, part.SideX, part.SideY, part.Depth, part.Height, sin >= 0 ? left : left + front, y, side, part.Height * unit);
            }
        }

        void Blit(Graphics graphics, int sx, int sy, int sw, int sh, float x, float y, float w, float h)
        {
            if (w < 0.5f || h < 0.5f) return;
            graphics.DrawImage(skin, new RectangleF(x, y, w, h), new RectangleF(sx, sy, sw, sh), GraphicsUnit.Pixel);
        }

        struct Part
        {
            public int FrontX, FrontY, SideX, SideY, Width, Height, Depth, Top;
            public float Offset;

            public Part(int frontX, int frontY, int sideX, int sideY, int width, int height, int depth, float offset, int top)
            {
                FrontX = frontX; FrontY = frontY; SideX = sideX; SideY = sideY; Width = width; Height = height; Depth = depth; Offset = offset; Top = top;
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing) { rotation.Dispose(); skin.Dispose(); }
            base.Dispose(disposing);
        }
    }
}
