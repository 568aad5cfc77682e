// Plain stand-in for Video for Windows (avifil32.dll), the AVI file library that AviRecorder calls.
// Only the members AviRecorder and IpCamsManager call. Streams hold their frames in memory; a file
// opened to be created is made empty at once, and is written as an uncompressed RIFF AVI (one video
// stream, DIB frames, idx1 index) when it is released or saved. There is no codec here: a
// "compressed" stream hands on the frames as they are.
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;

namespace DorsaNia.mServer.Adapters
{
	public static class Avi
	{
		public const int OF_WRITE = 0x0001;
		public const int OF_CREATE = 0x1000;
		public static readonly int streamtypeVIDEO = FourCC("vids");
		public static readonly int hstreamCINEPACK = FourCC("cvid");
		public const int AVIIF_KEYFRAME = 0x10;
		public const int AVICOMPRESSF_VALID = 0x08;

		[StructLayout(LayoutKind.Sequential)]
		public struct RECT
		{
			public uint left, top, right, bottom;
		}

		[StructLayout(LayoutKind.Sequential)]
		public struct AVISTREAMINFO
		{
			public int fccType, fccHandler, dwFlags, dwCaps;
			public short wPriority, wLanguage;
			public int dwScale, dwRate, dwStart, dwLength, dwInitialFrames, dwSuggestedBufferSize, dwQuality, dwSampleSize;
			public RECT rcFrame;
			public int dwEditCount, dwFormatChangeCount;
			[MarshalAs(UnmanagedType.ByValArray, SizeConst = 64)]
			public UInt16[] szName;
		}

		[StructLayout(LayoutKind.Sequential)]
		public struct BITMAPINFOHEADER
		{
			public int biSize, biWidth, biHeight;
			public short biPlanes, biBitCount;
			public int biCompression, biSizeImage, biXPelsPerMeter, biYPelsPerMeter, biClrUsed, biClrImportant;
		}

		[StructLayout(LayoutKind.Sequential)]
		public struct AVICOMPRESSOPTIONS
		{
			public uint fccType, fccHandler, dwKeyFrameEvery, dwQuality, dwBytesPerSecond, dwFlags;
			public IntPtr lpFormat;
			public uint cbFormat;
			public IntPtr lpParms;
			public uint cbParms, dwInterleaveEvery;
		}

		public class AVICOMPRESSOPTIONS_CLASS
		{
			public AVICOMPRESSOPTIONS ToStruct()
			{
				return new AVICOMPRESSOPTIONS();
			}
		}

		public delegate int AVISAVECALLBACK(int nPercent);

		private class AviStream
		{
			public AVISTREAMINFO Info;
			public BITMAPINFOHEADER Format;
			public List<byte[]> Frames = new List<byte[]>();
		}

		private class AviFile
		{
			public string Name;
			public List<AviStream> Streams = new List<AviStream>();
		}

		private static readonly Dictionary<int, AviFile> _files = new Dictionary<int, AviFile>();
		private static readonly Dictionary<IntPtr, AviStream> _streams = new Dictionary<IntPtr, AviStream>();
		private static int _lastHandle;

		private const int AVIERR_BADHANDLE = unchecked((int)0x80044072);
		private const int AVIERR_FILEWRITE = unchecked((int)0x8004406A);

		public static void AVIFileInit() { }

		public static void AVIFileExit() { }

		public static int AVIFileOpen(ref int ppfile, string fileName, int uMode, int pclsidHandler)
		{
			lock (_files)
			{
				ppfile = ++_lastHandle;
				_files[ppfile] = new AviFile { Name = fileName };
			}
			if ((uMode & OF_CREATE) != 0) File.Create(fileName).Dispose();
			return 0;
		}

		public static int AVIFileCreateStream(int pfile, out IntPtr ppavi, ref AVISTREAMINFO psi)
		{
			ppavi = IntPtr.Zero;
			lock (_files)
			{
				AviFile file;
				if (!_files.TryGetValue(pfile, out file)) return AVIERR_BADHANDLE;
				AviStream stream = new AviStream { Info = psi };
				file.Streams.Add(stream);
				ppavi = NewStream(stream);
			}
			return 0;
		}

		public static int AVIStreamSetFormat(IntPtr aviStream, int lPos, ref BITMAPINFOHEADER lpFormat, int cbFormat)
		{
			AviStream stream = GetStream(aviStream);
			if (stream == null) return AVIERR_BADHANDLE;
			stream.Format = lpFormat;
			return 0;
		}

		/// <summary>
		/// Unlike avifil32, which writes the samples at position lStart, this stub ignores lStart,
		/// lSamples and dwFlags. It appends the buffer as one more frame, and Write later marks
		/// every frame as a key frame.
		/// </summary>
		public static int AVIStreamWrite(IntPtr aviStream, int lStart, int lSamples, IntPtr lpBuffer, int cbBuffer, int dwFlags, int dummy1, int dummy2)
		{
			AviStream stream = GetStream(aviStream);
			if (stream == null) return AVIERR_BADHANDLE;
			byte[] frame = new byte[cbBuffer];
			Marshal.Copy(lpBuffer, frame, 0, cbBuffer);
			lock (stream) stream.Frames.Add(frame);
			return 0;
		}

		public static int AVIStreamInfo(IntPtr pAVIStream, ref AVISTREAMINFO psi, int lSize)
		{
			AviStream stream = GetStream(pAVIStream);
			if (stream == null) return AVIERR_BADHANDLE;
			psi = stream.Info;
			psi.dwLength = stream.Frames.Count;
			return 0;
		}

		public static int CreateEditableStream(ref IntPtr ppsEditable, IntPtr psSource)
		{
			AviStream source = GetStream(psSource);
			if (source == null) return AVIERR_BADHANDLE;
			ppsEditable = NewStream(new AviStream { Info = source.Info, Format = source.Format, Frames = source.Frames });
			return 0;
		}

		public static int EditStreamSetInfo(IntPtr pavi, ref AVISTREAMINFO lpInfo, int cbInfo)
		{
			AviStream stream = GetStream(pavi);
			if (stream == null) return AVIERR_BADHANDLE;
			stream.Info = lpInfo;
			return 0;
		}

		public static int AVIMakeCompressedStream(out IntPtr ppsCompressed, IntPtr aviStream, ref AVICOMPRESSOPTIONS ao, int dummy)
		{
			ppsCompressed = IntPtr.Zero;
			AviStream source = GetStream(aviStream);
			if (source == null) return AVIERR_BADHANDLE;
			ppsCompressed = NewStream(source);
			return 0;
		}

		/// <summary>
		/// Unlike the library, this stub ignores nStreams and the options. Only the stream behind
		/// ppavi is written, uncompressed. The callback is called once with 100 after writing, so
		/// its return value cannot cancel the save as it can in avifil32.
		/// </summary>
		public static int AVISaveV(string szFile, IntPtr pclsidHandler, AVISAVECALLBACK lpfnCallback, int nStreams, ref IntPtr ppavi, ref AVICOMPRESSOPTIONS plpOptions)
		{
			AviStream stream = GetStream(ppavi);
			if (stream == null) return AVIERR_BADHANDLE;
			try
			{
				Write(szFile, stream);
			}
			catch (IOException)
			{
				return AVIERR_FILEWRITE;
			}
			if (lpfnCallback != null) lpfnCallback(100);
			return 0;
		}

		/// <summary>
		/// This stub only forgets the handle; the frames stay with the file or any other handle
		/// sharing them. The library instead frees the stream when its last reference is released.
		/// </summary>
		public static int AVIStreamRelease(IntPtr aviStream)
		{
			lock (_streams) _streams.Remove(aviStream);
			return 0;
		}

		public static int AVIFileRelease(int pfile)
		{
			AviFile file;
			lock (_files)
			{
				if (!_files.TryGetValue(pfile, out file)) return 0;
				_files.Remove(pfile);
			}
			if (file.Streams.Count > 0 && file.Streams[0].Frames.Count > 0)
				Write(file.Name, file.Streams[0]);
			return 0;
		}

		public static string StatToAviError(int statcode)
		{
			switch (statcode)
			{
				case 0: return "no error";
				case AVIERR_BADHANDLE: return "AVIERR_BADHANDLE";
				case AVIERR_FILEWRITE: return "AVIERR_FILEWRITE";
				default: return string.Format("unknown error 0x{0:X8}", statcode);
			}
		}

		private static IntPtr NewStream(AviStream stream)
		{
			lock (_streams)
			{
				IntPtr handle = new IntPtr(++_lastHandle);
				_streams[handle] = stream;
				return handle;
			}
		}

		private static AviStream GetStream(IntPtr handle)
		{
			AviStream stream;
			lock (_streams) return _streams.TryGetValue(handle, out stream) ? stream : null;
		}

		private static int FourCC(string s)
		{
			return s[0] | (s[1] << 8) | (s[2] << 16) | (s[3] << 24);
		}

		// RIFF AVI: hdrl (avih, strl(strh, strf)), movi (00db chunks), idx1
		private static void Write(string fileName, AviStream stream)
		{
			List<byte[]> frames;
			lock (stream) frames = new List<byte[]>(stream.Frames);
			AVISTREAMINFO si = stream.Info;
			BITMAPINFOHEADER bih = stream.Format;
			bih.biSize = 40;
			int rate = Math.Max(si.dwRate, 1), scale = Math.Max(si.dwScale, 1);
			int maxFrame = 0;
			foreach (byte[] f in frames) maxFrame = Math.Max(maxFrame, f.Length);

			using (BinaryWriter w = new BinaryWriter(File.Create(fileName)))
			{
				w.Write(FourCC("RIFF")); long riffSize = Mark(w); w.Write(FourCC("AVI "));
				w.Write(FourCC("LIST")); long hdrlSize = Mark(w); w.Write(FourCC("hdrl"));
				w.Write(FourCC("avih")); w.Write(56);
				w.Write((int)(1000000L * scale / rate)); w.Write(maxFrame * rate / scale); w.Write(0); w.Write(0x10 /*AVIF_HASINDEX*/);
				w.Write(frames.Count); w.Write(0); w.Write(1); w.Write(maxFrame);
				w.Write(bih.biWidth); w.Write(Math.Abs(bih.biHeight)); w.Write(0); w.Write(0); w.Write(0); w.Write(0);
				w.Write(FourCC("LIST")); long strlSize = Mark(w); w.Write(FourCC("strl"));
				w.Write(FourCC("strh")); w.Write(56);
				w.Write(streamtypeVIDEO); w.Write(si.fccHandler); w.Write(0); w.Write((short)0); w.Write((short)0); w.Write(0);
				w.Write(scale); w.Write(rate); w.Write(0); w.Write(frames.Count); w.Write(maxFrame); w.Write(-1); w.Write(0);
				w.Write((short)0); w.Write((short)0); w.Write((short)bih.biWidth); w.Write((short)Math.Abs(bih.biHeight));
				w.Write(FourCC("strf")); w.Write(40);
				w.Write(bih.biSize); w.Write(bih.biWidth); w.Write(bih.biHeight); w.Write(bih.biPlanes); w.Write(bih.biBitCount);
				w.Write(bih.biCompression); w.Write(bih.biSizeImage); w.Write(bih.biXPelsPerMeter); w.Write(bih.biYPelsPerMeter);
				w.Write(bih.biClrUsed); w.Write(bih.biClrImportant);
				Close(w, strlSize); Close(w, hdrlSize);
				w.Write(FourCC("LIST")); long moviSize = Mark(w); long moviStart = w.BaseStream.Position; w.Write(FourCC("movi"));
				List<int> offsets = new List<int>();
				foreach (byte[] f in frames)
				{
					offsets.Add((int)(w.BaseStream.Position - moviStart));
					w.Write(FourCC("00db")); w.Write(f.Length); w.Write(f);
					if (f.Length % 2 == 1) w.Write((byte)0);
				}
				Close(w, moviSize);
				w.Write(FourCC("idx1")); w.Write(frames.Count * 16);
				for (int i = 0; i < frames.Count; i++)
				{
					w.Write(FourCC("00db")); w.Write(AVIIF_KEYFRAME); w.Write(offsets[i]); w.Write(frames[i].Length);
				}
				Close(w, riffSize);
			}
		}

		private static long Mark(BinaryWriter w)
		{
			w.Write(0);
			return w.BaseStream.Position;
		}

		private static void Close(BinaryWriter w, long sizePos)
		{
			long end = w.BaseStream.Position;
			w.BaseStream.Position = sizePos - 4;
			w.Write((int)(end - sizePos));
			w.BaseStream.Position = end;
		}
	}
}
