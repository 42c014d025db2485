/*
 * Compresses an 8-bit greyscale map into 16x16 tiles. Each tile gets one ulong: its minimum in
 * bits 0-7, a delta bit width in bits 8-11, and a byte offset into a shared delta array from bit
 * 12 up. Pack sizes every tile on a first pass and bit-packs the differences on a second. Read
 * decodes one pixel in place.
 */
using System;
namespace Vallador{public sealed class PackedGreyMap{const int Shift=4;const int Side=1<<Shift;const int Mask=Side-1;readonly int widthShift,widthMask,columns;readonly ulong[] tiles;readonly byte[] deltas;PackedGreyMap(int widthShift,int length,ulong[] tiles,byte[] deltas){this.widthShift=widthShift;widthMask=(1<<widthShift)-1;columns=1<<(widthShift-Shift);Length=length;this.tiles=tiles;this.deltas=deltas;}
public int Length{get;private set;}
public long PackedBytes{get{return tiles.Length*8L+deltas.Length;}}
[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
public byte Read(int index){
if((uint)index>=(uint)Length)throw new IndexOutOfRangeException();
int x=index&widthMask; int y=index>>widthShift;
ulong codec=tiles[((y>>Shift)*columns)+(x>>Shift)];
// A zero width means every pixel in the tile equals the minimum, so no deltas are stored for it.
int low=(byte)codec,bits=(int)((codec>>8)&15); if(bits==0)return(byte)low;
int offset=(((y&Mask)<<Shift)+(x&Mask))*bits;
int source=(int)(codec>>12)+(offset>>3);
// Two bytes are read because a field of up to 8 bits can straddle a byte boundary; the spare byte
// at the end of deltas keeps this in range for the last tile.
int packed=deltas[source]|(deltas[source+1]<<8);
return(byte)(low+((packed>>(offset&7))&((1<<bits)-1)));
}
public byte[] Expand(){byte[] result=new byte[Length];for(int index=0;index<result.Length;index++)result[index]=Read(index);return result;}
public static PackedGreyMap Pack(byte[] raw,int width,int height){
if(raw==null||width<Side||height<Side||(width&(width-1))!=0||(height&Mask)!=0||(long)width*height!=raw.Length)return null;
ulong[] tiles=new ulong[(width>>Shift)*(height>>Shift)];
if(tiles.Length*8L>=raw.Length)return null;
int shift=0;
for(int value=width;value>1;value>>=1)shift++;
int tile=0,cursor=0;
for(int y=0;y<height;y+=Side)for(int x=0;x<width;x+=Side){
int low=255,high=0;
for(int yy=y;yy<y+Side;yy++){int row=yy*width+x;for(int xx=row;xx<row+Side;xx++){byte value=raw[xx];if(value<low)low=value;if(value>high)high=value;}}
// Bits is the fewest that can hold the range: for a range of 5, the values 1, 2 and 4 are all at
// most 5, so bits ends at 3, while a flat tile gets 0.
int range=high-low,bits=0;while((1<<bits)<=range)bits++;
tiles[tile++]=((ulong)cursor<<12)|(uint)((bits<<8)|low);
checked{cursor+=(Side*Side*bits)>>3;}
}
if(cursor+1L+tiles.Length*8L>=raw.Length)return null;
byte[] deltas=new byte[cursor+1];tile=0;
for(int y=0;y<height;y+=Side)for(int x=0;x<width;x+=Side){
ulong codec=tiles[tile++];int bits=(int)((codec>>8)&15);if(bits==0)continue;
int low=(byte)codec,block=(int)(codec>>12),local=0;
for(int yy=y;yy<y+Side;yy++){int row=yy*width+x;for(int xx=row;xx<row+Side;xx++){int value=(raw[xx]-low)<<(local&7);int at=block+(local>>3);deltas[at]|=(byte)value;deltas[at+1]|=(byte)(value>>8);local+=bits;}}
}
return new PackedGreyMap(shift,raw.Length,tiles,deltas);
}
}}
