/*
 * Supplies a sprite for each inventory button kind. When the QuickDeposit appearance setting asks
 * for PNG icons, Get first tries Png. Png reads an embedded resource once per kind, screens it
 * with ValidPng, decodes it and crops the sprite to the ContentBounds of its visible pixels. When
 * PNG icons are not requested, or loading fails, Get draws a 40 by 40 gold line symbol instead.
 * Both kinds of sprite are cached per kind, and Reset destroys them all so the next Get builds
 * everything again.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;

namespace ValheimUnified
{
    /// <summary>Button glyphs: built-in pixels or optional validated PNG icons.</summary>
    internal static class InventoryGlyphs
    {
        /// <summary>
        /// Drawn symbols per kind; an entry can hold a destroyed sprite, which Get treats as
        /// missing.
        /// </summary>
        private static readonly Dictionary<InventoryGlyph,Sprite> cache =
            new Dictionary<InventoryGlyph,Sprite>();
        /// <summary>
        /// Only PNG sprites that loaded; a kind that failed is in tried but not here.
        /// </summary>
        private static readonly Dictionary<InventoryGlyph,Sprite> png =
            new Dictionary<InventoryGlyph,Sprite>();
        /// <summary>
        /// Kinds whose PNG load was attempted, whether or not it succeeded; cleared only by Reset.
        /// </summary>
        private static readonly HashSet<InventoryGlyph> tried =
            new HashSet<InventoryGlyph>();

        /// <summary>
        /// Gives the embedded resource name that Png looks for and names in its warnings; Access
        /// and any value not listed get the default name.
        /// </summary>
        internal static string FileName(InventoryGlyph kind)
        {
            switch (kind)
            {
                case InventoryGlyph.TakeAll:      return "take_all.png";
                case InventoryGlyph.NativeMatching:return "move_similar.png";
                case InventoryGlyph.StoreAll:      return "all.png";
                case InventoryGlyph.StoreMatching: return "similar.png";
                case InventoryGlyph.Nearby:    return "nearby.png";
                case InventoryGlyph.Restock:   return "refill.png";
                case InventoryGlyph.Sort:      return "sort.png";
                default:                       return "access.png";
            }
        }

        /// <summary>
        /// Screens raw bytes before Unity decodes them. It checks the PNG signature and that the
        /// first chunk has the expected type and a length of 13. It also reads width and height
        /// big-endian at offsets 16 and 20 and requires each to be 1 to 1024. For example, a 64 by
        /// 32 icon passes, but a 2048-wide one fails.
        /// </summary>
        internal static bool ValidPng(byte[] data)
        {
            // Reads four bytes at i as a big-endian unsigned integer; only called after the length
            // test guarantees that offsets up to 23 exist.
            Func<int,uint> size=delegate(int i){ return
                ((uint)data[i]<<24)|((uint)data[i+1]<<16)|
                ((uint)data[i+2]<<8)|data[i+3]; };
            // 33 bytes is the smallest length holding the 8-byte signature, the chunk length and
            // type, 13 data bytes and a 4-byte checksum; the 2 MiB cap matches Png.
            if (data==null || data.Length<33 || data.Length>2*1024*1024)
                return false;
            byte[] sig={137,80,78,71,13,10,26,10};
            for(int i=0;i<sig.Length;i++)
                if(data[i]!=sig[i])return false;
            if(data[12]!=73||data[13]!=72||data[14]!=68||data[15]!=82)
                return false;
            return size(8)==13 && size(16)>0 && size(16)<=1024 &&
                   size(20)>0 && size(20)<=1024;
        }

        /// <summary>
        /// Finds the smallest rectangle containing every pixel whose alpha is above 8. Example: on
        /// a 4 by 4 image whose only opaque pixel is at x=1, y=2, the result is Rect(1,2,1,1). When
        /// no pixel passes, right stays -1 below left and the whole image is returned.
        /// </summary>
        internal static Rect ContentBounds(Color32[] pixels,int width,int height)
        {
            int left=width,bottom=height,right=-1,top=-1;
            for(int y=0;y<height;y++)
            for(int x=0;x<width;x++)
                if(pixels[y*width+x].a>8)
                {
                    left=Math.Min(left,x);right=Math.Max(right,x);
                    bottom=Math.Min(bottom,y);top=Math.Max(top,y);
                }
            return right<left ? new Rect(0,0,width,height)
                : new Rect(left,bottom,right-left+1,top-bottom+1);
        }

        private static Sprite Png(InventoryGlyph kind)
        {
            if(tried.Contains(kind))
                return png.TryGetValue(kind,out var cached)?cached:null;
            // Marked before loading, so a failure below is not retried on later calls.
            tried.Add(kind);
            const int maxBytes=2*1024*1024;
            Texture2D texture=null;
            try
            {
                using var stream=typeof(Plugin).Assembly.GetManifestResourceStream(
                    "ValheimUnified.ButtonIcons."+FileName(kind));
                if(stream==null)return null;
                if(stream.Length>maxBytes)
                    throw new InvalidDataException("PNG exceeds 2 MiB");
                using var memory=new MemoryStream();
                stream.CopyTo(memory);
                byte[] data=memory.ToArray();
                if(!ValidPng(data))
                    throw new InvalidDataException(
                        "PNG header or dimensions invalid (maximum 1024 x 1024)");
                // LoadImage replaces the size given here with the decoded image's size.
                texture=new Texture2D(2,2,TextureFormat.RGBA32,true);
                texture.name="VU PNG "+kind;
                texture.filterMode=FilterMode.Trilinear;
                texture.wrapMode=TextureWrapMode.Clamp;
                if(!ImageConversion.LoadImage(texture,data,false))
                    throw new InvalidDataException(
                        "Unity could not decode PNG");
                // Pixels must be read here, before Apply below makes the texture unreadable;
                // swapping these steps would make GetPixels32 fail.
                Rect content=ContentBounds(texture.GetPixels32(),
                    texture.width,texture.height);
                var sprite=Sprite.Create(texture,content,
                    new Vector2(.5f,.5f),100f);
                sprite.name=texture.name;
                // Builds mipmaps for trilinear filtering and frees the CPU copy of the pixels.
                texture.Apply(true,true);
                png[kind]=sprite;
                return sprite;
            }
            catch(Exception ex)
            {
                // Destroys a partly built texture; null then makes Get fall back to the drawn
                // symbol.
                if(texture)UnityEngine.Object.Destroy(texture);
                Plugin.Log.LogWarning("Button icon "+FileName(kind)+": "+
                    ex.Message+"; using built-in symbol.");
                return null;
            }
        }

        internal static Sprite Get(InventoryGlyph kind)
        {
            if(Settings.Get<ButtonAppearance>(
                "QuickDeposit","ButtonAppearance")==ButtonAppearance.WelvotraPng)
            {
                Sprite custom=Png(kind);
                if(custom)return custom;
            }
            if(cache.TryGetValue(kind,out var cached) && cached)return cached;
            const int size=40;
            var pixels=new Color32[size*size];
            var gold=new Color32(255,207,102,255);
            // Sets one gold pixel, silently clipping points outside the 40 by 40 grid.
            void Dot(int x,int y){ if(x<0||x>=size||y<0||y>=size)return; pixels[y*size+x]=gold; }
            // Bresenham line from (x,y) to (x1,y1) that also paints the pixels to the right and
            // above each step, so strokes are about two pixels thick.
            void Line(int x,int y,int x1,int y1)
            {
                int dx=Math.Abs(x1-x),sx=x<x1?1:-1;
                int dy=-Math.Abs(y1-y),sy=y<y1?1:-1;
                int err=dx+dy;
                while(true)
                {
                    Dot(x,y);Dot(x+1,y);Dot(x,y+1);
                    if(x==x1&&y==y1)break;
                    int e2=2*err;
                    if(e2>=dy){err+=dy;x+=sx;}
                    if(e2<=dx){err+=dx;y+=sy;}
                }
            }
            void Box(int x,int y,int w,int h)
            {
                Line(x,y,x+w,y);Line(x+w,y,x+w,y+h);
                Line(x+w,y+h,x,y+h);Line(x,y+h,x,y);
            }
            // Vertical shaft with two fins, 5 pixels to each side and 6 back from the tip. up puts
            // the tip at high, which is the top because row 0 is the texture's bottom.
            void Arrow(int x,int low,int high,bool up)
            {
                Line(x,low,x,high);
                int tip=up?high:low,fin=up?high-6:low+6;
                Line(x,tip,x-5,fin);Line(x,tip,x+5,fin);
            }
            if(kind==InventoryGlyph.Sort)
            {
                for(int i=0;i<3;i++)
                    Line(7,29-i*9,21+i*3,29-i*9);
                Arrow(32,9,31,false);
            }
            else if(kind==InventoryGlyph.Access)
            {
                Box(8,7,24,18);Line(13,25,13,31);Line(13,31,27,31);Line(27,31,27,25);Line(20,13,20,20);
            }
            else
            {
                // The remaining kinds share a box with slanted sides and a shaft from 19 to 33.
                // TakeAll and Restock point the arrow up; the rest point it down.
                Box(7,6,26,10);
                Line(7,16,12,21);Line(33,16,28,21);
                bool pull=kind==InventoryGlyph.TakeAll||
                    kind==InventoryGlyph.Restock;
                Arrow(20,19,33,pull);
                if(kind==InventoryGlyph.StoreAll||kind==InventoryGlyph.TakeAll)
                {
                    Box(3,26,4,5);Box(32,26,4,5);
                }
                if(kind==InventoryGlyph.Nearby)
                {
                    Line(2,21,6,24);Line(34,24,38,21);Line(2,31,6,29);Line(34,29,38,31);
                }
                if(kind==InventoryGlyph.StoreMatching)
                {
                    Line(30,28,36,34);Line(30,34,36,28);
                }
                if(kind==InventoryGlyph.Restock)Line(11,11,29,11);
            }

            var texture=new Texture2D(size,size,TextureFormat.RGBA32,false);
            texture.name="VU "+kind;
            texture.filterMode=FilterMode.Point;
            texture.wrapMode=TextureWrapMode.Clamp;
            texture.SetPixels32(pixels);
            // Uploads the drawing and drops the CPU copy; pixels per unit equal to the size make
            // the sprite one unit wide.
            texture.Apply(false,true);
            var sprite=Sprite.Create(texture,new Rect(0,0,size,size),
                new Vector2(.5f,.5f),size);
            sprite.name=texture.name;
            cache[kind]=sprite;
            return sprite;
        }

        /// <summary>
        /// Destroys every cached sprite with its texture and empties all three collections, so PNGs
        /// are reread and symbols redrawn on the next Get.
        /// </summary>
        internal static void Reset()
        {
            foreach(var sprite in cache.Values.Concat(png.Values))
                if(sprite)
                {
                    var texture=sprite.texture;
                    UnityEngine.Object.Destroy(sprite);
                    if(texture)UnityEngine.Object.Destroy(texture);
                }
            cache.Clear();
            png.Clear();
            tried.Clear();
        }
    }
    internal enum ButtonAppearance { WelvotraPng, BuiltIn }
    internal enum InventoryGlyph { TakeAll, NativeMatching, StoreAll, StoreMatching, Nearby, Restock, Sort, Access }
}
