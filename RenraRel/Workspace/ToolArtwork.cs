/*
 * Loads PNG icons by key from an Icons folder two directories above the assembly, keeps each
 * decoded image in a case-insensitive cache, and ToolArtwork paints the icon for its key centred
 * in its client area. NamedPoint is a plain data holder.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Runtime;

namespace RenraRel.Workspace
{
	public static class IconArtwork
	{
		private static readonly Dictionary<string, Image> cache = new Dictionary<string, Image>(StringComparer.OrdinalIgnoreCase);
		public static readonly string[] GroupKeys = { "GROUP_SURVEY","GROUP_ROAD","GROUP_DRAIN","GROUP_QUANTITY","GROUP_CREATE","GROUP_DRAWING" };
		/// <summary>
		/// The path is rebuilt on each access, and GetFullPath resolves the two ".." steps.
		/// </summary>
		public static string Folder { get { return System.IO.Path.GetFullPath(System.IO.Path.Combine(System.IO.Path.GetDirectoryName(typeof(IconArtwork).Assembly.Location), "..", "..", "Icons")); } }
		public static Image Get(string key)
		{
			if(string.IsNullOrEmpty(key)) return null;
			Image cached; if(cache.TryGetValue(key, out cached)) return cached;
			string path = System.IO.Path.Combine(Folder, key + ".png");
			// A missing file returns null and is not cached, so the file is looked for again on
			// each later call.
			if(!System.IO.File.Exists(path)) return null;
			// Copying into a new Bitmap lets the source image, and with it the file lock that
			// Image.FromFile holds, be released at once.
			using(Image source = Image.FromFile(path)) cached = new Bitmap(source);
			cache.Add(key, cached); return cached;
		}
	}

	public class ToolArtwork : Control
	{
		string key;
		/// <summary>
		/// The setter invalidates the control, so the new icon is painted on the next repaint.
		/// </summary>
		public string IconKey { get { return key; } set { key = value; Invalidate(); } }
		public ToolArtwork() { DoubleBuffered = true; TabStop = false; BackColor = Skin.Panel; AccessibleRole = AccessibleRole.Graphic; }
		protected override void OnPaint(PaintEventArgs e)
		{
			base.OnPaint(e); Image icon = IconArtwork.Get(key); if(icon == null) return;
			e.Graphics.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
			e.Graphics.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.HighQuality;
			// The icon is drawn as a square of the shorter side, centred; an 80×48 area gets a
			// 48×48 icon drawn from x = 16.
			float side = Math.Min(ClientSize.Width, ClientSize.Height);
			e.Graphics.DrawImage(icon, (ClientSize.Width - side) / 2f, (ClientSize.Height - side) / 2f, side, side);
		}
	}

	public class NamedPoint
	{
		public string Id; public string Layer; public string Handle; public WPoint Point;
	}
}
