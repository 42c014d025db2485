/*
 * Compresses a three-byte-per-pixel colour map into 16x16 tiles indexed by one uint each. A tile
 * with a single colour keeps that colour inline, flagged by the top bit. Otherwise the uint is an
 * offset into a byte stream, where Pack stores the tile either as a palette with bit-packed
 * indices or as raw pixels, whichever is smaller. Pixel decodes one entry in place and Expand
 * calls it for every pixel.
 */
using System;using System.IO;
namespace Vallador{public interface IPackedRgbMap{int RawBytes{get;}int PackedBytes{get;}uint Pixel(int index);byte[] Expand();}
public sealed class TiledRgbMap:IPackedRgbMap{
const uint Uniform=0x80000000U;
const int TileShift=4,TileSize=1<<TileShift,TileMask=TileSize-1,PixelsPerTile=TileSize*TileSize;
const int LookupBits=9,LookupSize=1<<LookupBits;
readonly int count,widthShift,widthMask,columns;readonly uint[] tiles;readonly byte[] data;
TiledRgbMap(int count,int widthShift,uint[] tiles,byte[] data){this.count=count;this.widthShift=widthShift;widthMask=(1<<widthShift)-1;columns=1<<(widthShift-TileShift);this.tiles=tiles;this.data=data;}
public int RawBytes{get{return count*3;}}
public int PackedBytes{get{return tiles.Length*4+data.Length;}}
[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
public uint Pixel(int index){
if((uint)index>=(uint)count)throw new IndexOutOfRangeException();
int x=index&widthMask,y=index>>widthShift;
uint tile=tiles[(y>>TileShift)*columns+(x>>TileShift)];
if((tile&Uniform)!=0)return tile&0xFFFFFFU;
int offset=(int)tile,local=((y&TileMask)<<TileShift)|(x&TileMask),bits=data[offset++];
if(bits==0)return Rgb(data,offset+(local*3));
int paletteSize=data[offset++]+1,localOffset=local*bits;
int indexAt=offset+(paletteSize*3)+(localOffset>>3),palette=(data[indexAt]|(data[indexAt+1]<<8))>>(localOffset&7)&((1<<bits)-1);
return Rgb(data,offset+(palette*3));
}
public byte[] Expand(){byte[] result=new byte[RawBytes];int source=0,target=0;for(;source<count;source++){uint color=Pixel(source);result[target++]=(byte)color;result[target++]=(byte)(color>>8);result[target++]=(byte)(color>>16);}return result;}
public static TiledRgbMap Pack(byte[] rgb,int width,int height){
if(rgb==null||width<TileSize||height<TileSize||(width&(width-1))!=0||(height&TileMask)!=0||(long)width*height*3!=rgb.Length)return null;
int shift=0;for(int value=width;value>1;value>>=1)shift++;
uint[] tiles=new uint[(width>>TileShift)*(height>>TileShift)];
uint[] keys=new uint[LookupSize];ushort[] values=new ushort[LookupSize];
int[] touched=new int[PixelsPerTile];uint[] tileColors=new uint[PixelsPerTile];uint[] pixelColors=new uint[PixelsPerTile];
byte[] local=new byte[PixelsPerTile],block=new byte[770];int tile=0;
using(MemoryStream output=new MemoryStream(Math.Max(4096,rgb.Length/TileSize))){
for(int y=0;y<height;y+=TileSize)for(int x=0;x<width;x+=TileSize){
int index=0,colors=0;
for(int yy=y;yy<y+TileSize;yy++){int source=((yy*width)+x)*3;for(int xx=0;xx<TileSize;xx++){
uint color=Rgb(rgb,source);pixelColors[index]=color;
// Multiplicative hash into a 512-slot open-addressed table, where values hold id plus one so zero
// marks an empty slot. A tile has at most 256 colours, so at most half the slots fill and the
// probe loop ends.
int slot=(int)((color*0x9E3779B1U)>>23);
while(values[slot]!=0&&keys[slot]!=color)slot=(slot+1)&(LookupSize-1);
int id=values[slot];
if(id==0){touched[colors]=slot;tileColors[colors++]=color;keys[slot]=color;values[slot]=(ushort)colors;id=colors;}
local[index++]=(byte)(id-1);source+=3;
}}
if(colors==1)tiles[tile++]=Uniform|tileColors[0];
else {
// The index width is the fewest bits covering the palette, with a minimum of 1: 5 colours need 3
// bits, giving a payload of 2+15+96=113 bytes.
int bits=1;while((1<<bits)<colors)bits++;
int payload=2+(3*colors)+((PixelsPerTile*bits+7)>>3);
tiles[tile++]=(uint)output.Length;
// A raw tile takes 769 bytes, a zero flag byte plus 256 pixels. A palette form at least that
// large, such as 256 colours at 8 bits (1026 bytes), is stored raw instead.
if (payload>=block.Length-1){
block[0]=0;for(int p=0;p<PixelsPerTile;p++)Write(block,1+(3*p),pixelColors[p]);payload=block.Length-1;
} else {
block[0]=(byte)bits;block[1]=(byte)(colors-1);
for(int p=0;p<colors;p++)Write(block,2+(3*p),tileColors[p]);
// Clearing runs one byte past the payload because the two-byte write below can touch it for the
// last index.
int dataOffset=2+(3*colors);Array.Clear(block,dataOffset,payload-dataOffset+1);
for(int p=0;p<PixelsPerTile;p++){int cursor=p*bits,at=dataOffset+(cursor>>3),value=local[p]<<(cursor&7);block[at]|=(byte)value;block[at+1]|=(byte)(value>>8);}
}
output.Write(block,0,payload);
}
// Only this tile's slots are reset, so the table starts empty for the next tile without clearing
// all 512 entries.
for(int i=0;i<colors;i++)values[touched[i]]=0;
}
// The padding byte lets Pixel read two bytes at the end of the last tile's indices.
output.WriteByte(0);
if(output.Length+(tiles.Length*4L)>=rgb.Length)return null;
return new TiledRgbMap(width*height,shift,tiles,output.ToArray());
}}
[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
static uint Rgb(byte[] bytes,int at){return (uint)(bytes[at]|bytes[at+1]<<8|bytes[at+2]<<16);}
static void Write(byte[] target,int at,uint color){target[at]=(byte)color;target[at+1]=(byte)(color>>8);target[at+2]=(byte)(color>>16);}
}}
