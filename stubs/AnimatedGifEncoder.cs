// 替代品：代替 NGif 库的 Gif.Components.AnimatedGifEncoder（NuGet 上无此包）。
// 只实现处理程序调用的成员：Start、SetRepeat、SetDelay、AddFrame、Finish。
// 输出 GIF89a 动画：NETSCAPE2.0 循环块、固定的 3-3-2 位 256 色全局色表，
// 每帧一个带延时的图形控制扩展与 LZW 压缩的像素。
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;

namespace Gif.Components
{
    /// <summary>
    /// 把若干帧图像编码为动画 GIF 写入流。
    /// </summary>
    public class AnimatedGifEncoder
    {
        private Stream output;
        private int repeat = -1;
        private int delay = 0;
        private bool firstFrame = true;

        //开始向指定流写入
        public void Start(Stream os)
        {
            output = os;
            firstFrame = true;
        }

        //循环次数（0 为无限循环，-1 为不循环）
        public void SetRepeat(int iter)
        {
            repeat = iter;
        }

        //每帧延时（毫秒）
        public void SetDelay(int ms)
        {
            delay = (int)Math.Round(ms / 10.0);
        }

        //加入一帧（首帧尺寸即整幅图像尺寸）
        public void AddFrame(Image im)
        {
            // There is no null or Start check here, unlike NGif, where AddFrame returns false for
            // a null image or before Start has been called.
            int width = im.Width, height = im.Height;
            if (firstFrame)
            {
                WriteString("GIF89a");
                WriteShort(width);
                WriteShort(height);
                // 全局色表、8 位色深、256 色
                output.WriteByte(0xF7);
                output.WriteByte(0);
                output.WriteByte(0);
                for (int i = 0; i < 256; i++)
                {
                    output.WriteByte((byte)((i >> 5) * 255 / 7));
                    output.WriteByte((byte)(((i >> 2) & 7) * 255 / 7));
                    output.WriteByte((byte)((i & 3) * 255 / 3));
                }
                if (repeat >= 0)
                {
                    output.Write(new byte[] { 0x21, 0xFF, 11 }, 0, 3);
                    WriteString("NETSCAPE2.0");
                    output.Write(new byte[] { 3, 1 }, 0, 2);
                    WriteShort(repeat);
                    output.WriteByte(0);
                }
                firstFrame = false;
            }

            // 图形控制扩展：帧延时（百分之一秒）
            output.Write(new byte[] { 0x21, 0xF9, 4, 0 }, 0, 4);
            WriteShort(delay);
            output.Write(new byte[] { 0, 0 }, 0, 2);

            // 图像描述符：使用全局色表
            output.WriteByte(0x2C);
            WriteShort(0);
            WriteShort(0);
            WriteShort(width);
            WriteShort(height);
            output.WriteByte(0);

            WritePixels(GetIndexedPixels(im));
        }

        //结束动画（不关闭流）
        public void Finish()
        {
            output.WriteByte(0x3B);
            output.Flush();
        }

        //将每个像素映射为 3-3-2 色表索引
        private byte[] GetIndexedPixels(Image im)
        {
            // Each pixel is mapped to a fixed 3-3-2 table shared by every frame, unlike NGif,
            // which builds each frame's palette by NeuQuant colour quantization.
            using (Bitmap frame = new Bitmap(im))
            {
                BitmapData data = frame.LockBits(new Rectangle(0, 0, frame.Width, frame.Height), ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
                int[] argb = new int[frame.Width * frame.Height];
                for (int y = 0; y < frame.Height; y++)
                {
                    Marshal.Copy(IntPtr.Add(data.Scan0, y * data.Stride), argb, y * frame.Width, frame.Width);
                }
                frame.UnlockBits(data);

                byte[] indices = new byte[argb.Length];
                for (int i = 0; i < argb.Length; i++)
                {
                    int r = (argb[i] >> 16) & 0xFF, g = (argb[i] >> 8) & 0xFF, b = argb[i] & 0xFF;
                    indices[i] = (byte)(((r * 7 + 127) / 255 << 5) | ((g * 7 + 127) / 255 << 2) | ((b * 3 + 127) / 255));
                }
                return indices;
            }
        }

        //LZW 压缩像素并按不超过 255 字节的数据子块写出
        private void WritePixels(byte[] indices)
        {
            const int clearCode = 256, endCode = 257;
            Dictionary<int, int> table = new Dictionary<int, int>();
            int nextCode = endCode + 1, codeSize = 9;
            int bitBuffer = 0, bitCount = 0;
            MemoryStream packed = new MemoryStream();

            Action<int> emit = code =>
            {
                bitBuffer |= code << bitCount;
                for (bitCount += codeSize; bitCount >= 8; bitCount -= 8, bitBuffer >>= 8)
                {
                    packed.WriteByte((byte)bitBuffer);
                }
            };

            output.WriteByte(8);
            emit(clearCode);
            int prefix = indices[0];
            for (int i = 1; i < indices.Length; i++)
            {
                int key = (prefix << 8) | indices[i];
                int code;
                if (table.TryGetValue(key, out code))
                {
                    prefix = code;
                    continue;
                }
                emit(prefix);
                if (nextCode < 4096)
                {
                    table[key] = nextCode++;
                    if (nextCode > (1 << codeSize) && codeSize < 12)
                    {
                        codeSize++;
                    }
                }
                else
                {
                    emit(clearCode);
                    table.Clear();
                    nextCode = endCode + 1;
                    codeSize = 9;
                }
                prefix = indices[i];
            }
            emit(prefix);
            // 解码器读到最后一个码时仍会加入一项，码长须随之增加
            if (nextCode == (1 << codeSize) && codeSize < 12)
            {
                codeSize++;
            }
            emit(endCode);
            if (bitCount > 0)
            {
                packed.WriteByte((byte)bitBuffer);
            }

            byte[] bytes = packed.ToArray();
            for (int offset = 0; offset < bytes.Length; offset += 255)
            {
                int count = Math.Min(255, bytes.Length - offset);
                output.WriteByte((byte)count);
                output.Write(bytes, offset, count);
            }
            output.WriteByte(0);
        }

        private void WriteShort(int value)
        {
            output.WriteByte((byte)(value & 0xFF));
            output.WriteByte((byte)((value >> 8) & 0xFF));
        }

        private void WriteString(string s)
        {
            foreach (char c in s)
            {
                output.WriteByte((byte)c);
            }
        }
    }
}
