/*
 * Type marker bytes that come before each AMF0 value in FLV script data. The properties of an
 * Object continue until the ObjectEnd marker, 0x09.
 */
namespace MediaCore.Multiplexer.Flv.MetaData
{
	using System;

	public enum FlvMetaDataMarker : byte
	{
		Number = 0x00,
		Boolean = 0x01,
		String = 0x02,
		Object = 0x03,
		Movieclip = 0x04,
		Null = 0x05,
		Undefined = 0x06,
		Reference = 0x07,
		EcmaArray = 0x08,
		ObjectEnd = 0x09,
		StrictArray = 0x0a,
		Date = 0x0b,
		LongString = 0x0c,
		Unsupported = 0x0d,
		Recordset = 0x0e,
		XmlDocument = 0x0f,
		TypedObject = 0x10,
		AvmPlusObject = 0x11
	}
}
