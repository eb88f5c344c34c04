/*
 * Masks a file or stream by XOR-ing every byte with one constant, and puts a three-byte marker in
 * front of the output. The marker is a masked slice of a constant string. IsEncrypted compares a
 * stream's first three bytes with that marker, and the decrypt methods skip the marker before
 * unmasking the rest. The path overloads hold the whole result in memory before writing it back to
 * the same file.
 */
using UnityEngine;
using System.IO;
using ICSharpCode.SharpZipLib.Core;
using System.Text;

public static class SecurityUtil
{
	private static string goodMusicGenre = "HYPNOTIC TRANCE";
	public static string GetPassword()
	{
		char[] password = "PASSWORD_PLACEHOLDER".ToCharArray();
		// This flips the lowest bit of each character, so running the loop twice gives back the
		// literal.
		for(var i = 0; i < password.Length; i++) password[i] = (char)(password[i] ^ 1);
		return new string(password);
	}
	private static void ksorBlock(byte[] buf, int offset, int count)
	{
		for(var i = offset; i < offset + count;i++){
			// XOR with the same constant undoes itself, so this one routine serves both encrypting
			// and decrypting.
			buf[i] ^= 165;
		}
	}
	public static void FastEncrypt(string path)
	{
		byte[] buffer = new byte[4096];
		using(var outStreamDest = new MemoryStream())
		{
			// The input file is fully read and closed before the same path is opened for writing.
			using(var inStream = File.OpenRead(path)){FastEncrypt(inStream,outStreamDest);}
			outStreamDest.Seek(0,SeekOrigin.Begin);
			using(var outStream = File.OpenWrite(path)){StreamUtils.Copy(outStreamDest,outStream,buffer);}
		}
	}
	public static void FastEncrypt(Stream inStream, Stream outStream, int? length = null){
		var headerbuf = Encoding.ASCII.GetBytes(SecurityUtil.goodMusicGenre);
		// Only characters 3 to 5 of the string are masked and written, and they form the marker.
		ksorBlock(headerbuf, 3, 3);
		outStream.Write(headerbuf, 3, 3);
		
		byte[] buffer = new byte[4096];
		int bytesRead;
		while ((bytesRead = inStream.Read(buffer, 0, buffer.Length)) != 0)
		{
			ksorBlock(buffer, 0, bytesRead);
			outStream.Write(buffer, 0, bytesRead);
		}
		outStream.Flush();
	}
	public static void FastDecrypt(string path)
	{
		byte[] buffer = new byte[4096];
		using(var outStreamDest = new MemoryStream())
		{
			using(var inStream = File.OpenRead(path)){FastDecrypt(inStream, outStreamDest);}
			outStreamDest.Seek(0,SeekOrigin.Begin);
			using(var outStream = File.Create(path)){StreamUtils.Copy(outStreamDest,outStream,buffer);}
		}
	}
	public static void FastDecrypt(Stream inStream, Stream outStream, int? length = null){
		byte[] buffer = new byte[4096];
		// This discards the three marker bytes written by FastEncrypt.
		inStream.Read(buffer, 0, 3);
		int bytesRead;
		while ((bytesRead = inStream.Read(buffer, 0, buffer.Length)) != 0)
		{
			ksorBlock(buffer, 0, bytesRead);
			outStream.Write(buffer, 0, bytesRead);
		}
		outStream.Flush();
	}
	public static bool IsEncrypted(Stream stream){
		var checkHeader = new byte[3];
		stream.Read(checkHeader, 0, 3);
		// Seeking back leaves the caller's position unchanged, which requires a seekable stream.
		stream.Seek(-3, SeekOrigin.Current);
		var headerbuf = Encoding.ASCII.GetBytes(SecurityUtil.goodMusicGenre);
		ksorBlock(headerbuf, 3, 3);
		for(var i=0;i<3;i++) if(checkHeader[i] != headerbuf[3 + i]) return false;
		return true;
	}
}
