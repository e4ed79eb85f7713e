/*
 * Lazily loads the launcher's image assets from application pack resources and keeps each one in a
 * static field after its first access. Logos go through BuildFrom, which converts the image to
 * Bgra32 and flood-fills the white background that touches the border to transparent
 * (KeyOutWhite). Backgrounds and buttons are loaded unchanged as frozen BitmapImages. Their
 * "Tried" flags make a failed load return null without trying again. ByName and BackgroundByName
 * map case-insensitive names to the cached properties, and load any other name from
 * Assets/<name>.png.
 */
using System;
using System.Collections.Generic;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Torsario.Launcher.Infrastructure
{
    public static class Branding
    {
        private const string LogoUri = "pack://application:,,,/Assets/logo.png";
        private const string HeroLogoUri = "pack://application:,,,/Assets/HeroLogo.png";
        /// <summary>
        /// Logo fields have no "Tried" flag. A null field means not loaded yet, which works because
        /// BuildFrom returns a placeholder instead of null.
        /// </summary>
        private static ImageSource _logo, _heroLogo;

        private const string HeroLogo2Uri = "pack://application:,,,/Assets/HeroLogo2.png";
        private static ImageSource _heroLogo2;

        private const string ButtonGoldUri = "pack://application:,,,/Assets/ButtonGold.png";
        private static ImageSource _buttonGold;
        /// <summary>
        /// Tells "not attempted yet" apart from "attempted and failed", because _buttonGold stays
        /// null in both cases.
        /// </summary>
        private static bool _buttonGoldTried;

        private const string ButtonRedUri = "pack://application:,,,/Assets/ButtonRed.png";
        private static ImageSource _buttonRed;
        private static bool _buttonRedTried;

        private const string HeroBgUri = "pack://application:,,,/Assets/HeroBg.png";
        private static ImageSource _heroBg;
        private static bool _heroBgTried;

        private const string Logo2Uri = "pack://application:,,,/Assets/Logo2.png";
        private static ImageSource _logo2;

        private const string HeroBg2Uri = "pack://application:,,,/Assets/HeroBg2.png";
        private static ImageSource _heroBg2;
        private static bool _heroBg2Tried;

        private const string ArchKoLogoUri = "pack://application:,,,/Assets/ArchKoLogo.png";
        private static ImageSource _archKoLogo;

        private const string ArchKoLogo2Uri = "pack://application:,,,/Assets/ArchKoLogo2.png";
        private static ImageSource _archKoLogo2;

        private const string ArchKoBgUri = "pack://application:,,,/Assets/ArchKoBg.png";
        private static ImageSource _archKoBg;
        private static bool _archKoBgTried;

        /// <summary>
        /// The two login backgrounds have no URI constants; their pack paths are written inline in
        /// the getters.
        /// </summary>
        private static ImageSource _loginBg;
        private static bool _loginBgTried;
        private static ImageSource _loginBg2008;
        private static bool _loginBg2008Tried;

        private const string HeroLogo2008Uri = "pack://application:,,,/Assets/HeroLogo2008.png";
        private static ImageSource _heroLogo2008;

        private const string ArchGuardLogoUri = "pack://application:,,,/Assets/ArchGuardLogo.png";
        private static ImageSource _archGuardLogo;

        private const string ArcGuardLogoUri = "pack://application:,,,/Assets/ArcGuardLogo.png";
        private static ImageSource _arcGuardLogo;

        public static ImageSource Logo
        {
            // The first access builds and stores the image, and later accesses return the same
            // instance. A fallback image from a failed build is cached in the same way.
            get { return _logo ?? (_logo = BuildFrom(LogoUri)); }
        }

        public static ImageSource HeroLogo
        {
            get { return _heroLogo ?? (_heroLogo = BuildFrom(HeroLogoUri)); }
        }

        public static ImageSource HeroLogo2
        {
            get { return _heroLogo2 ?? (_heroLogo2 = BuildFrom(HeroLogo2Uri)); }
        }

        public static ImageSource ButtonGold
        {
            get
            {
                if (_buttonGoldTried) return _buttonGold;
                // The flag is set before the load, so a missing asset costs one attempt and every
                // later access gets null.
                _buttonGoldTried = true;
                try
                {
                    var bmp = new BitmapImage();
                    bmp.BeginInit();
                    bmp.UriSource = new Uri(ButtonGoldUri);
                    // OnLoad decodes the whole image during EndInit, so a missing or corrupt
                    // resource throws inside this try rather than later.
                    bmp.CacheOption = BitmapCacheOption.OnLoad;
                    bmp.EndInit();
                    // Freezing makes the bitmap immutable, so the shared static instance can be
                    // used from other threads.
                    bmp.Freeze();
                    _buttonGold = bmp;
                }
                catch { _buttonGold = null; }
                return _buttonGold;
            }
        }

        public static ImageSource ButtonRed
        {
            get
            {
                if (_buttonRedTried) return _buttonRed;
                _buttonRedTried = true;
                try
                {
                    var bmp = new BitmapImage();
                    bmp.BeginInit();
                    bmp.UriSource = new Uri(ButtonRedUri);
                    bmp.CacheOption = BitmapCacheOption.OnLoad;
                    bmp.EndInit();
                    bmp.Freeze();
                    _buttonRed = bmp;
                }
                catch { _buttonRed = null; }
                return _buttonRed;
            }
        }

        public static ImageSource HeroBg
        {
            get
            {
                if (_heroBgTried) return _heroBg;
                _heroBgTried = true;
                try
                {
                    var bmp = new BitmapImage();
                    bmp.BeginInit();
                    bmp.UriSource = new Uri(HeroBgUri);
                    bmp.CacheOption = BitmapCacheOption.OnLoad;
                    bmp.EndInit();
                    bmp.Freeze();
                    _heroBg = bmp;
                }
                catch { _heroBg = null; }
                return _heroBg;
            }
        }

        public static ImageSource Logo2
        {
            get { return _logo2 ?? (_logo2 = BuildFrom(Logo2Uri)); }
        }

        public static ImageSource HeroBg2
        {
            get
            {
                if (_heroBg2Tried) return _heroBg2;
                _heroBg2Tried = true;
                try
                {
                    var bmp = new BitmapImage();
                    bmp.BeginInit();
                    bmp.UriSource = new Uri(HeroBg2Uri);
                    bmp.CacheOption = BitmapCacheOption.OnLoad;
                    bmp.EndInit();
                    bmp.Freeze();
                    _heroBg2 = bmp;
                }
                catch { _heroBg2 = null; }
                return _heroBg2;
            }
        }

        public static ImageSource ArchKoLogo
        {
            get { return _archKoLogo ?? (_archKoLogo = BuildFrom(ArchKoLogoUri)); }
        }

        public static ImageSource ArchKoLogo2
        {
            get { return _archKoLogo2 ?? (_archKoLogo2 = BuildFrom(ArchKoLogo2Uri)); }
        }

        public static ImageSource ArchKoBg
        {
            get
            {
                if (_archKoBgTried) return _archKoBg;
                _archKoBgTried = true;
                try
                {
                    var bmp = new BitmapImage();
                    bmp.BeginInit();
                    bmp.UriSource = new Uri(ArchKoBgUri);
                    bmp.CacheOption = BitmapCacheOption.OnLoad;
                    bmp.EndInit();
                    bmp.Freeze();
                    _archKoBg = bmp;
                }
                catch { _archKoBg = null; }
                return _archKoBg;
            }
        }

        public static ImageSource LoginBg
        {
            get
            {
                if (_loginBgTried) return _loginBg;
                _loginBgTried = true;
                // Loaded unchanged through LoadRaw, so any white areas in the image are kept.
                _loginBg = LoadRaw("pack://application:,,,/Assets/bg.png");
                return _loginBg;
            }
        }
        public static ImageSource LoginBg2008
        {
            get
            {
                if (_loginBg2008Tried) return _loginBg2008;
                _loginBg2008Tried = true;
                _loginBg2008 = LoadRaw("pack://application:,,,/Assets/Bg2008.png");
                return _loginBg2008;
            }
        }

        public static ImageSource HeroLogo2008
        {
            get { return _heroLogo2008 ?? (_heroLogo2008 = BuildFrom(HeroLogo2008Uri)); }
        }

        /// <summary>
        /// Returns null for a null or blank name. "bg"/"loginbg" and "bg2008"/"loginbg2008" go to
        /// the cached properties.
        /// </summary>
        public static ImageSource BackgroundByName(string name)
        {
            if (string.IsNullOrWhiteSpace(name)) return null;
            switch (name.Trim().ToLowerInvariant())
            {
                case "bg": case "loginbg": return LoginBg;
                case "bg2008": case "loginbg2008": return LoginBg2008;
                // The lowercased name is used only for matching. The path keeps the trimmed
                // original casing, and the result is not cached, so it is reloaded on every call.
                default: return LoadRaw("pack://application:,,,/Assets/" + name.Trim() + ".png");
            }
        }

        /// <summary>
        /// Same load as the button getters, but returns the bitmap or null without storing it.
        /// Callers decide whether to cache.
        /// </summary>
        private static ImageSource LoadRaw(string uri)
        {
            try
            {
                var bmp = new BitmapImage();
                bmp.BeginInit();
                bmp.UriSource = new Uri(uri);
                bmp.CacheOption = BitmapCacheOption.OnLoad;
                bmp.EndInit();
                bmp.Freeze();
                return bmp;
            }
            catch { return null; }
        }

        public static ImageSource ArchGuardLogo
        {
            get { return _archGuardLogo ?? (_archGuardLogo = BuildFrom(ArchGuardLogoUri)); }
        }

        public static ImageSource ArcGuardLogo
        {
            get { return _arcGuardLogo ?? (_arcGuardLogo = BuildFrom(ArcGuardLogoUri)); }
        }

        /// <summary>
        /// Returns null for a null or blank name. Otherwise matches the trimmed, lowercased name
        /// against the known logo names, some of which have two aliases.
        /// </summary>
        public static ImageSource ByName(string name)
        {
            if (string.IsNullOrWhiteSpace(name)) return null;
            switch (name.Trim().ToLowerInvariant())
            {
                case "archguardlogo": case "archguard": return ArchGuardLogo;
                case "arcguardlogo":  case "arcguard":  return ArcGuardLogo;
                case "herologo": return HeroLogo;
                case "herologo2": return HeroLogo2;
                case "herologo2008": return HeroLogo2008;
                case "archkologo": return ArchKoLogo;
                case "archkologo2": return ArchKoLogo2;
                case "logo": return Logo;
                case "logo2": return Logo2;
                // Names outside the list go through BuildFrom every time, with no caching, so they
                // also get the white background removed.
                default:
                    // Last resort: try whatever the string says, relative to Assets/
                    try { return BuildFrom("pack://application:,,,/Assets/" + name.Trim() + ".png"); }
                    catch { return null; }
            }
        }

        /// <summary>
        /// Decodes the image, keys out the white border background, and returns a new frozen
        /// WriteableBitmap. If that fails, it returns a plain unkeyed BitmapImage. If that also
        /// throws, it returns a 1×1 Bgra32 bitmap made from a zeroed buffer, which is a transparent
        /// pixel.
        /// </summary>
        private static ImageSource BuildFrom(string sourceUri)
        {
            try
            {
                var source = new BitmapImage();
                source.BeginInit();
                source.UriSource = new Uri(sourceUri);
                source.CacheOption = BitmapCacheOption.OnLoad;
                source.EndInit();

                // Bgra32 gives exactly four bytes per pixel in B, G, R, A order, which is the
                // layout KeyOutWhite indexes.
                var converted = new FormatConvertedBitmap(source, PixelFormats.Bgra32, null, 0);
                var w = converted.PixelWidth;
                var h = converted.PixelHeight;
                // An image with zero width or height has no pixels to process, so the decoded
                // source is returned as it is.
                if (w <= 0 || h <= 0) return source;

                // For a 200×100 image the stride is 800 bytes and the buffer holds 80,000 bytes.
                var stride = w * 4;
                var px = new byte[h * stride];
                converted.CopyPixels(px, stride, 0);

                KeyOutWhite(px, w, h, stride);

                // Keeps the source DPI, so the keyed image displays at the same size as the
                // original.
                var wb = new WriteableBitmap(w, h, converted.DpiX, converted.DpiY, PixelFormats.Bgra32, null);
                wb.WritePixels(new System.Windows.Int32Rect(0, 0, w, h), px, stride, 0);
                wb.Freeze();
                return wb;
            }
            catch
            {
                // Created without OnLoad, so a decode error here may only show up once the image
                // is used.
                try { return new BitmapImage(new Uri(sourceUri)); }
                catch { return BitmapSource.Create(1, 1, 96, 96, PixelFormats.Bgra32, null, new byte[4], 4); }
            }
        }

        private static void KeyOutWhite(byte[] px, int w, int h, int stride)
        {
            // Flood-fill from every border pixel that is essentially white,
            // clearing alpha as we go. Interior whitish pixels (e.g. inside
            // a letter) aren't reachable from the border so they stay.
            var seen = new bool[w * h];
            // Holds pixel indices still to process. Because each index is marked in seen before it
            // is pushed, a pixel enters the stack at most once.
            var stack = new Stack<int>();

            // Pushes a pixel only if it is in bounds, unvisited, and near-white.
            void TryPush(int x, int y)
            {
                // Casting to uint turns a negative coordinate into a very large value, so one
                // comparison rejects both −1 and anything at or beyond w or h.
                if ((uint)x >= (uint)w || (uint)y >= (uint)h) return;
                int idx = y * w + x;
                if (seen[idx]) return;
                int p = y * stride + x * 4;
                // Already-transparent pixels are marked and not pushed, so the fill stops at them.
                // A white area reachable from the border only through transparent pixels stays
                // opaque.
                if (px[p + 3] == 0) { seen[idx] = true; return; }
                // Each of B, G and R must be at least 240. For example, (250, 245, 241) is
                // cleared, but (250, 245, 239) stops the fill.
                if (px[p] < 240 || px[p + 1] < 240 || px[p + 2] < 240) return;
                seen[idx] = true;
                stack.Push(idx);
            }

            // Seeds the fill from the top and bottom rows. Corner pixels are visited again by the
            // column loop below, but seen stops them from being pushed twice.
            for (int x = 0; x < w; x++) { TryPush(x, 0); TryPush(x, h - 1); }
            for (int y = 0; y < h; y++) { TryPush(0, y); TryPush(w - 1, y); }

            while (stack.Count > 0)
            {
                int idx = stack.Pop();
                // Recovers coordinates from the flat index. With w = 200, index 450 gives x = 50
                // and y = 2.
                int x = idx % w, y = idx / w;
                int p = y * stride + x * 4;
                // Only the alpha byte is cleared, so the colour bytes of cleared pixels stay in
                // the buffer.
                px[p + 3] = 0;
                TryPush(x + 1, y);
                TryPush(x - 1, y);
                TryPush(x, y + 1);
                TryPush(x, y - 1);
            }
        }
    }
}
