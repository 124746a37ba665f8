/*
 * Builds, once per process, the protobuf file descriptor for a set of shared enum types, and
 * exposes it through a read-only static property. The static constructor joins 133 base64
 * fragments in index order into one string and decodes it into the serialized descriptor bytes. It
 * passes those bytes to FileDescriptor.FromGeneratedCode, together with an empty dependency list
 * and the CLR types of 41 enums. The library pairs each enum in the descriptor with the CLR type
 * at the same position, so the encoded data and the type list must change together. The first read
 * of Descriptor causes the constructor to run, and the pbr alias shortens every reflection type
 * name used here.
 */
using pbr = global::Google.Protobuf.Reflection;

namespace Zaltaria.Common {

  /// <summary>Holder for reflection information of the common enums</summary>
  public static class EnumsReflection {
    #region Descriptor
    /// <summary>File descriptor for the common enums</summary>
    public static pbr::FileDescriptor Descriptor {
      // Returns the field set by the static constructor. The runtime finishes that constructor
      // before this getter first runs, so callers never see an unassigned value. If construction
      // threw, this access and every later one raises TypeInitializationException.
      get { return descriptor; }
    }
    /// <summary>
    /// Written only in the static constructor and nowhere else in this class. The property has no
    /// setter, so after type initialization the value is fixed for the life of the application
    /// domain.
    /// </summary>
    private static pbr::FileDescriptor descriptor;

    /// <summary>
    /// The runtime runs a static constructor at most once per application domain and holds a lock
    /// while it runs. Threads that read Descriptor concurrently for the first time therefore wait
    /// for a single build instead of each decoding the data. If this body throws, the type stays
    /// unusable for the rest of the domain's life.
    /// </summary>
    static EnumsReflection() {
      // The array size must match the assignments below, indexes 0 through 132, which makes 133
      // slots. A smaller size would throw IndexOutOfRangeException at the first out-of-range
      // index. A larger size would leave trailing null slots, which string.Concat joins as empty
      // strings, so decoding would still see the same text.
      string[] descriptorData = new string[133];
      // Each fragment is one slice of a single continuous base64 text and has no meaning on its
      // own; only the concatenation in index order decodes to valid bytes. Reordering, dropping or
      // editing a fragment corrupts the result. Convert.FromBase64String or the descriptor parser
      // then throws inside this constructor, which makes the whole class unusable.
      descriptorData[0] = "ChJjb21tb24vZW51bXMucHJvdG8SDHhnb2xmLmNvbW1vbiosCgZHZW5kZXIS";
      descriptorData[1] = "DwoLR0VOREVSX01BTEUQABIRCg1HRU5ERVJfRkVNQUxFEAEqNwoKSGFuZGVk";
      descriptorData[2] = "bmVzcxIUChBIQU5ERURORVNTX1JJR0hUEAASEwoPSEFOREVETkVTU19MRUZU";
      descriptorData[3] = "EAEquAEKD0xhdW5jaENvbmRpdGlvbhIZChVMQVVOQ0hfQ09ORElUSU9OX05P";
      descriptorData[4] = "TkUQABIgChxMQVVOQ0hfQ09ORElUSU9OX01JTk9SX0JPT1NUEAESIAocTEFV";
      descriptorData[5] = "TkNIX0NPTkRJVElPTl9MSUdIVF9CT09TVBACEiMKH0xBVU5DSF9DT05ESVRJ";
      descriptorData[6] = "T05fTU9ERVJBVEVfQk9PU1QQAxIhCh1MQVVOQ0hfQ09ORElUSU9OX1NUUk9O";
      descriptorData[7] = "R19CT09TVBAEKnkKBlRlZUJveBIQCgxURUVfQk9YX0JMVUUQABIRCg1URUVf";
      descriptorData[8] = "Qk9YX1dISVRFEAESDwoLVEVFX0JPWF9SRUQQAhISCg5URUVfQk9YX1lFTExP";
      descriptorData[9] = "VxADEhEKDVRFRV9CT1hfQkxBQ0sQBBISCg5URUVfQk9YX09SQU5HRRAFKnwK";
      descriptorData[10] = "E0ZyaW5nZUNsdWJTZWxlY3Rpb24SIAocRlJJTkdFX0NMVUJfU0VMRUNUSU9O";
      descriptorData[11] = "X1BVVFRFUhAAEh8KG0ZSSU5HRV9DTFVCX1NFTEVDVElPTl9XRURHRRABEiIK";
      descriptorData[12] = "HkZSSU5HRV9DTFVCX1NFTEVDVElPTl9ESVNUQU5DRRACKlcKDERpc3RhbmNl";
      descriptorData[13] = "VW5pdBIXChNESVNUQU5DRV9VTklUX01FVEVSEAASFgoSRElTVEFOQ0VfVU5J";
      descriptorData[14] = "VF9ZQVJEEAESFgoSRElTVEFOQ0VfVU5JVF9GRUVUEAIqbQoJU3BlZWRVbml0";
      descriptorData[15] = "Eh8KG1NQRUVEX1VOSVRfTUVURVJfUEVSX1NFQ09ORBAAEhwKGFNQRUVEX1VO";
      descriptorData[16] = "SVRfTUlMRV9QRVJfSE9VUhABEiEKHVNQRUVEX1VOSVRfS0lMT01FVEVSX1BF";
      descriptorData[17] = "Ul9IT1VSEAIqWgoEV2luZBINCglXSU5EX0NBTE0QABIOCgpXSU5EX0xJR0hU";
      descriptorData[18] = "EAESEQoNV0lORF9NT0RFUkFURRACEg8KC1dJTkRfU1RST05HEAMSDwoLV0lO";
      descriptorData[19] = "RF9SQU5ET00QBCqlAQoIR2FtZVR5cGUSEwoPR0FNRV9UWVBFX1JPVU5EEAAS";
      descriptorData[20] = "FgoSR0FNRV9UWVBFX1RSQUlOSU5HEAESEwoPR0FNRV9UWVBFX01BVENIEAIS";
      descriptorData[21] = "EwoPR0FNRV9UWVBFX1NLSU5TEAMSEwoPR0FNRV9UWVBFX0VWRU5UEAQSFgoS";
      descriptorData[22] = "R0FNRV9UWVBFX1NDUkFNQkxFEAUSFQoRR0FNRV9UWVBFX1hTS0lMTFMQBirh";
      descriptorData[23] = "AwoLR2FtZVN1YlR5cGUSGAoUR0FNRV9TVUJfVFlQRV9TVFJPS0UQABIaChZH";
      descriptorData[24] = "QU1FX1NVQl9UWVBFX1BBUjNHQU1FEAESIQodR0FNRV9TVUJfVFlQRV9NQVRD";
      descriptorData[25] = "SF9CRVNUX0JBTEwQAhImCiJHQU1FX1NVQl9UWVBFX01BVENIX0FMVEVSTkFU";
      descriptorData[26] = "RV9TSE9UEAMSHQoZR0FNRV9TVUJfVFlQRV9NQVRDSF9TS0lOUxAEEh8KG0dB";
      descriptorData[27] = "TUVfU1VCX1RZUEVfRVZFTlRfTkVBUlBJThAFEh8KG0dBTUVfU1VCX1RZUEVf";
      descriptorData[28] = "RVZFTlRfTE9OR0VTVBAGEh8KG0dBTUVfU1VCX1RZUEVfRVZFTlRfUFVUVElO";
      descriptorData[29] = "RxAHEigKJEdBTUVfU1VCX1RZUEVfVFJBSU5JTkdfRFJJVklOR19SQU5HRRAI";
      descriptorData[30] = "EiEKHUdBTUVfU1VCX1RZUEVfVFJBSU5JTkdfQ09VUlNFEAkSGgoWR0FNRV9T";
      descriptorData[31] = "VUJfVFlQRV9TQ1JBTUJMRRAKEhkKFUdBTUVfU1VCX1RZUEVfWFNLSUxMUxAL";
      descriptorData[32] = "EiUKIUdBTUVfU1VCX1RZUEVfQ0xPU0VTVF9UT19QSU5fUEFSMxAMEiQKIEdB";
      descriptorData[33] = "TUVfU1VCX1RZUEVfVEVOX1NIT1RfQ0hBTExFTkdFEA0qwAEKClN0cm9rZVR5";
      descriptorData[34] = "cGUSFQoRU1RST0tFX1RZUEVfU1dJTkcQABIXChNTVFJPS0VfVFlQRV9QVVRU";
      descriptorData[35] = "SU5HEAESFwoTU1RST0tFX1RZUEVfUEVOQUxUWRACEh4KGlNUUk9LRV9UWVBF";
      descriptorData[36] = "X1VOUExBWUFCTEVfTElFEAMSGAoUU1RST0tFX1RZUEVfTVVMTElHQU4QBBIX";
      descriptorData[37] = "ChNTVFJPS0VfVFlQRV9DT05DRURFEAUSFgoSU1RST0tFX1RZUEVfRklMTEVS";
      descriptorData[38] = "EAYq5gEKB1RlcnJhaW4SEQoNVEVSUkFJTl9HUkVFThAAEhMKD1RFUlJBSU5f";
      descriptorData[39] = "RkFJUldBWRABEhEKDVRFUlJBSU5fUk9VR0gQAhIOCgpURVJSQUlOX09CEAMS";
      descriptorData[40] = "EgoOVEVSUkFJTl9CVU5LRVIQBBIQCgxURVJSQUlOX1JPQUQQBRIRCg1URVJS";
      descriptorData[41] = "QUlOX1dBVEVSEAYSGQoVVEVSUkFJTl9URUVJTkdfR1JPVU5EEAcSEgoOVEVS";
      descriptorData[42] = "UkFJTl9GUklOR0UQCBIUChBURVJSQUlOX0hPTEVfQ1VQEAkSEgoOVEVSUkFJ";
      descriptorData[43] = "Tl9IQVpBUkQQCiqTBAoSQmFsbExhbmRpbmdUZXJyYWluEh4KGkJBTExfTEFO";
      descriptorData[44] = "RElOR19URVJSQUlOX0dSRUVOEAASJAogQkFMTF9MQU5ESU5HX1RFUlJBSU5f";
      descriptorData[45] = "R1JFRU5fUklHSFQQARIgChxCQUxMX0xBTkRJTkdfVEVSUkFJTl9GQUlSV0FZ";
      descriptorData[46] = "EAISHgoaQkFMTF9MQU5ESU5HX1RFUlJBSU5fUk9VR0gQAxIbChdCQUxMX0xB";
      descriptorData[47] = "TkRJTkdfVEVSUkFJTl9PQhAEEh8KG0JBTExfTEFORElOR19URVJSQUlOX0hB";
      descriptorData[48] = "WkFSRBAFEh8KG0JBTExfTEFORElOR19URVJSQUlOX0JVTktFUhAGEh0KGUJB";
      descriptorData[49] = "TExfTEFORElOR19URVJSQUlOX1JPQUQQBxIeChpCQUxMX0xBTkRJTkdfVEVS";
      descriptorData[50] = "UkFJTl9XQVRFUhAIEiYKIkJBTExfTEFORElOR19URVJSQUlOX1RFRUlOR19H";
      descriptorData[51] = "Uk9VTkQQCRIfChtCQUxMX0xBTkRJTkdfVEVSUkFJTl9GUklOR0UQChIlCiFC";
      descriptorData[52] = "QUxMX0xBTkRJTkdfVEVSUkFJTl9GUklOR0VfUklHSFQQCxIhCh1CQUxMX0xB";
      descriptorData[53] = "TkRJTkdfVEVSUkFJTl9IT0xFX0NVUBAMEiUKIUJBTExfTEFORElOR19URVJS";
      descriptorData[54] = "QUlOX1dBVEVSX0hBWkFSRBANEh0KGUJBTExfTEFORElOR19URVJSQUlOX05P";
      descriptorData[55] = "TkUQDiqIBAoGQ2x1YklEEg4KCkNMVUJfSURfRFIQABIOCgpDTFVCX0lEX1cz";
      descriptorData[56] = "EAESDgoKQ0xVQl9JRF9XNRACEg4KCkNMVUJfSURfVzcQAxIOCgpDTFVCX0lE";
      descriptorData[57] = "X0kzEAQSDgoKQ0xVQl9JRF9JNBAFEg4KCkNMVUJfSURfSTUQBhIOCgpDTFVC";
      descriptorData[58] = "X0lEX0k2EAcSDgoKQ0xVQl9JRF9JNxAIEg4KCkNMVUJfSURfSTgQCRIOCgpD";
      descriptorData[59] = "TFVCX0lEX0k5EAoSDgoKQ0xVQl9JRF9QVxALEg4KCkNMVUJfSURfU1cQDBIO";
      descriptorData[60] = "CgpDTFVCX0lEX0xXEA0SDgoKQ0xVQl9JRF9QVBAOEg4KCkNMVUJfSURfVzIQ";
      descriptorData[61] = "DxIOCgpDTFVCX0lEX1c0EBASDgoKQ0xVQl9JRF9XNhAREg4KCkNMVUJfSURf";
      descriptorData[62] = "VzgQEhIOCgpDTFVCX0lEX0kxEBMSDgoKQ0xVQl9JRF9JMhAUEg4KCkNMVUJf";
      descriptorData[63] = "SURfVTMQFRIOCgpDTFVCX0lEX1U0EBYSDgoKQ0xVQl9JRF9VNRAXEg4KCkNM";
      descriptorData[64] = "VUJfSURfVTYQGBIOCgpDTFVCX0lEX1U3EBkSDgoKQ0xVQl9JRF9BVxAaEg4K";
      descriptorData[65] = "CkNMVUJfSURfRlcQGxIOCgpDTFVCX0lEX0dXEBwSDgoKQ0xVQl9JRF9QUxAd";
      descriptorData[66] = "Eg4KCkNMVUJfSURfRFcQHhIOCgpDTFVCX0lEX1RXEB8qkwEKEUdhbWVTZXNz";
      descriptorData[67] = "aW9uU3RhdHVzEh0KGUdBTUVfU0VTU0lPTl9TVEFUVVNfU0VUVVAQABIfChtH";
      descriptorData[68] = "QU1FX1NFU1NJT05fU1RBVFVTX1NUQVJURUQQARIdChlHQU1FX1NFU1NJT05f";
      descriptorData[69] = "U1RBVFVTX0VOREVEEAISHwobR0FNRV9TRVNTSU9OX1NUQVRVU19FWFBJUkVE";
      descriptorData[70] = "EAMqqgIKCUhvbGVTY29yZRIaChZIT0xFX1NDT1JFX0hPTEVfSU5fT05FEAAS";
      descriptorData[71] = "GAoUSE9MRV9TQ09SRV9BTEJBVFJPU1MQARIUChBIT0xFX1NDT1JFX0VBR0xF";
      descriptorData[72] = "EAISFQoRSE9MRV9TQ09SRV9CSVJESUUQAxISCg5IT0xFX1NDT1JFX1BBUhAE";
      descriptorData[73] = "EhQKEEhPTEVfU0NPUkVfQk9HRVkQBRIbChdIT0xFX1NDT1JFX0RPVUJMRV9C";
      descriptorData[74] = "T0dFWRAGEhsKF0hPTEVfU0NPUkVfVFJJUExFX0JPR0VZEAcSHgoaSE9MRV9T";
      descriptorData[75] = "Q09SRV9RVUFEUlVQTEVfQk9HRVkQCBIZChVIT0xFX1NDT1JFX0RPVUJMRV9Q";
      descriptorData[76] = "QVIQCRIbChdIT0xFX1NDT1JFX0RJU1FVQUxJRklFRBAKKmAKB0NvbmNlZGUS";
      descriptorData[77] = "EAoMQ09OQ0VERV9OT05FEAASFAoQQ09OQ0VERV9UV09fRkVFVBABEhUKEUNP";
      descriptorData[78] = "TkNFREVfRk9VUl9GRUVUEAISFgoSQ09OQ0VERV9TRVZFTl9GRUVUEAMqMgoJ";
      descriptorData[79] = "RG91YmxlUGFyEhIKDkRPVUJMRV9QQVJfT0ZGEAASEQoNRE9VQkxFX1BBUl9P";
      descriptorData[80] = "ThABKiYKBU9CVGVlEg4KCk9CX1RFRV9PRkYQABINCglPQl9URUVfT04QASpp";
      descriptorData[81] = "CgxQbGF5YWJsZUFyZWESGwoXUExBWUFCTEVfQVJFQV9TSURFX0hPTEUQABIe";
      descriptorData[82] = "ChpQTEFZQUJMRV9BUkVBX0NVUlJFTlRfSE9MRRABEhwKGFBMQVlBQkxFX0FS";
      descriptorData[83] = "RUFfQUxNT1NUX0FMTBACKmQKD0dyZWVuQm91bmNpbmVzcxIbChdHUkVFTl9C";
      descriptorData[84] = "T1VOQ0lORVNTX05PUk1BTBAAEhkKFUdSRUVOX0JPVU5DSU5FU1NfU09GVBAB";
      descriptorData[85] = "EhkKFUdSRUVOX0JPVU5DSU5FU1NfSEFSRBACKocBChVDbHViU2VsZWN0aW9u";
      descriptorData[86] = "SW5GcmluZ2USIwofQ0xVQl9TRUxFQ1RJT05fSU5fRlJJTkdFX1BVVFRFUhAA";
      descriptorData[87] = "EiIKHkNMVUJfU0VMRUNUSU9OX0lOX0ZSSU5HRV9XRURHRRABEiUKIUNMVUJf";
      descriptorData[88] = "U0VMRUNUSU9OX0lOX0ZSSU5HRV9ESVNUQU5DRRACKl4KF1N3aW5nSW5mb3Jt";
      descriptorData[89] = "YXRpb25EaXNwbGF5EiEKHVNXSU5HX0lORk9STUFUSU9OX0RJU1BMQVlfT0ZG";
      descriptorData[90] = "EAASIAocU1dJTkdfSU5GT1JNQVRJT05fRElTUExBWV9PThABKmEKD0ZpZWxk";
      descriptorData[91] = "VHJhamVjdG9yeRIZChVGSUVMRF9UUkFKRUNUT1JZX05PTkUQABIZChVGSUVM";
      descriptorData[92] = "RF9UUkFKRUNUT1JZX0xBU1QQARIYChRGSUVMRF9UUkFKRUNUT1JZX0FMTBAC";
      descriptorData[93] = "Ki8KCEhpbnRUZXh0EhEKDUhJTlRfVEVYVF9PRkYQABIQCgxISU5UX1RFWFRf";
      descriptorData[94] = "T04QASo9CgxTbG9wZU9uR3JlZW4SFgoSU0xPUEVfT05fR1JFRU5fT0ZGEAAS";
      descriptorData[95] = "FQoRU0xPUEVfT05fR1JFRU5fT04QASo9CgxTbG9wZU9uRmllbGQSFgoSU0xP";
      descriptorData[96] = "UEVfT05fRklFTERfT0ZGEAASFQoRU0xPUEVfT05fRklFTERfT04QASo9CgxB";
      descriptorData[97] = "dXRvQmFsbEZlZWQSFgoSQVVUT19CQUxMX0ZFRURfT0ZGEAASFQoRQVVUT19C";
      descriptorData[98] = "QUxMX0ZFRURfT04QASqmAQoOUHV0dGluZ1ByZXZpZXcSFwoTUFVUVElOR19Q";
      descriptorData[99] = "UkVWSUVXX09GRhAAEhwKGFBVVFRJTkdfUFJFVklFV19PTkVfVElNRRABEhwK";
      descriptorData[100] = "GFBVVFRJTkdfUFJFVklFV19UV09fVElNRRACEh0KGVBVVFRJTkdfUFJFVklF";
      descriptorData[101] = "V19VTkxJTUlURUQQAxIgChxQVVRUSU5HX1BSRVZJRVdfVU5ERVJfNU1FVEVS";
      descriptorData[102] = "EAQqvQEKEUNhbWVyYVB1dHRpbmdWaWV3EiAKHENBTUVSQV9QVVRUSU5HX1ZJ";
      descriptorData[103] = "RVdfUFVUVElORzEQABIgChxDQU1FUkFfUFVUVElOR19WSUVXX1BVVFRJTkcy";
      descriptorData[104] = "EAESIAocQ0FNRVJBX1BVVFRJTkdfVklFV19QVVRUSU5HMxACEiAKHENBTUVS";
      descriptorData[105] = "QV9QVVRUSU5HX1ZJRVdfUFVUVElORzQQAxIgChxDQU1FUkFfUFVUVElOR19W";
      descriptorData[106] = "SUVXX1BVVFRJTkc1EAQqlQEKDENhbWVyYUhlaWdodBIZChVDQU1FUkFfSEVJ";
      descriptorData[107] = "R0hUX0hFSUdIVDEQABIZChVDQU1FUkFfSEVJR0hUX0hFSUdIVDIQARIZChVD";
      descriptorData[108] = "QU1FUkFfSEVJR0hUX0hFSUdIVDMQAhIZChVDQU1FUkFfSEVJR0hUX0hFSUdI";
      descriptorData[109] = "VDQQAxIZChVDQU1FUkFfSEVJR0hUX0hFSUdIVDUQBCo0CglBdXRvRmx5QnkS";
      descriptorData[110] = "EwoPQVVUT19GTFlfQllfT0ZGEAASEgoOQVVUT19GTFlfQllfT04QASrZAQoP";
      descriptorData[111] = "Q2FtZXJhU3dpbmdWaWV3EhsKF0NBTUVSQV9TV0lOR19WSUVXX0JBU0lDEAAS";
      descriptorData[112] = "HQoZQ0FNRVJBX1NXSU5HX1ZJRVdfRFlOQU1JQxABEhoKFkNBTUVSQV9TV0lO";
      descriptorData[113] = "R19WSUVXX0hJVDEQAhIaChZDQU1FUkFfU1dJTkdfVklFV19ISVQyEAMSGgoW";
      descriptorData[114] = "Q0FNRVJBX1NXSU5HX1ZJRVdfSElUMxAEEhoKFkNBTUVSQV9TV0lOR19WSUVX";
      descriptorData[115] = "X0hJVDQQBRIaChZDQU1FUkFfU1dJTkdfVklFV19ISVQ1EAYqSgoIR3JpZFR5";
      descriptorData[116] = "cGUSEgoOR1JJRF9UWVBFX05PTkUQABIUChBHUklEX1RZUEVfU1FVQVJFEAES";
      descriptorData[117] = "FAoQR1JJRF9UWVBFX0NJUkNMRRACKrsBCghMYW5ndWFnZRIUChBMQU5HVUFH";
      descriptorData[118] = "RV9FTkdMSVNIEAASEwoPTEFOR1VBR0VfS09SRUFOEAESFQoRTEFOR1VBR0Vf";
      descriptorData[119] = "SkFQQU5FU0UQAhIUChBMQU5HVUFHRV9DSElORVNFEAMSFAoQTEFOR1VBR0Vf";
      descriptorData[120] = "U1BBTklTSBAEEhMKD0xBTkdVQUdFX0ZSRU5DSBAFEhMKD0xBTkdVQUdFX0dF";
      descriptorData[121] = "Uk1BThAGEhcKE0xBTkdVQUdFX1ZJRVROQU1FU0UQBypDCgxMaWNlbnNlVXNh";
      descriptorData[122] = "Z2USGQoVTElDRU5TRV9VU0FHRV9PRkZMSU5FEAASGAoUTElDRU5TRV9VU0FH";
      descriptorData[123] = "RV9PTkxJTkUQASpUCgpYR29sZk1vZGVsEhgKFFhHT0xGX01PREVMX1NUQU5E";
      descriptorData[124] = "QVJEEAASEwoPWEdPTEZfTU9ERUxfUFJPEAESFwoTWEdPTEZfTU9ERUxfUFJF";
      descriptorData[125] = "TUlVTRACKlgKDE11bGxpZ2FuTW9kZRIVChFNVUxMSUdBTl9NT0RFX09GRhAA";
      descriptorData[126] = "EhQKEE1VTExJR0FOX01PREVfT04QARIbChdNVUxMSUdBTl9NT0RFX1VOTElN";
      descriptorData[127] = "SVRFRBACKnAKDFZpZGVvUXVhbGl0eRIVChFWSURFT19RVUFMSVRZX0xPVxAA";
      descriptorData[128] = "EhgKFFZJREVPX1FVQUxJVFlfTUVESVVNEAESFgoSVklERU9fUVVBTElUWV9I";
      descriptorData[129] = "SUdIEAISFwoTVklERU9fUVVBTElUWV9VTFRSQRADKlAKCkFkdmVydGlzZXIS";
      descriptorData[130] = "EwoPQURWRVJUSVNFUl9OT05FEAASFgoSQURWRVJUSVNFUl9ERUZBVUxUEAES";
      descriptorData[131] = "FQoRQURWRVJUSVNFUl9DVVNUT00QAio4CgtVc2VQYXNzd29yZBIUChBVU0Vf";
      // The last fragment ends with the base64 padding characters that close the text, so it has
      // to stay last. If more fragments were added after it, the padding would sit inside the
      // string, and Convert.FromBase64String would reject the input with a FormatException.
      descriptorData[132] = "UEFTU1dPUkRfT0ZGEAASEwoPVVNFX1BBU1NXT1JEX09OEAFiBnByb3RvMw==";
      // FromGeneratedCode parses the decoded bytes as a serialized file descriptor and builds the
      // reflection objects. The empty FileDescriptor array declares that this file depends on no
      // other descriptors, so any reference in the encoded data to a type defined elsewhere would
      // fail to resolve. GeneratedClrTypeInfo receives the enum CLR types first, then null for
      // extensions and null for message types, so this file contributes only top-level enums. The
      // library binds the enum at position n in the descriptor to the Type at position n in the
      // array. Adding, removing or reordering an enum therefore means updating the encoded
      // fragments and this list together.
      descriptor = pbr::FileDescriptor.FromGeneratedCode(System.Convert.FromBase64String(
          string.Concat(descriptorData)),
          new pbr::FileDescriptor[] { },
          new pbr::GeneratedClrTypeInfo(new[] {typeof(global::Zaltaria.Common.Gender), typeof(global::Zaltaria.Common.Handedness), typeof(global::Zaltaria.Common.LaunchCondition), typeof(global::Zaltaria.Common.TeeBox), typeof(global::Zaltaria.Common.FringeClubSelection), typeof(global::Zaltaria.Common.DistanceUnit), typeof(global::Zaltaria.Common.SpeedUnit), typeof(global::Zaltaria.Common.Wind), typeof(global::Zaltaria.Common.GameType), typeof(global::Zaltaria.Common.GameSubType), typeof(global::Zaltaria.Common.StrokeType), typeof(global::Zaltaria.Common.Terrain), typeof(global::Zaltaria.Common.BallLandingTerrain), typeof(global::Zaltaria.Common.ClubID), typeof(global::Zaltaria.Common.GameSessionStatus), typeof(global::Zaltaria.Common.HoleScore), typeof(global::Zaltaria.Common.Concede), typeof(global::Zaltaria.Common.DoublePar), typeof(global::Zaltaria.Common.OBTee), typeof(global::Zaltaria.Common.PlayableArea), typeof(global::Zaltaria.Common.GreenBounciness), typeof(global::Zaltaria.Common.ClubSelectionInFringe), typeof(global::Zaltaria.Common.SwingInformationDisplay), typeof(global::Zaltaria.Common.FieldTrajectory), typeof(global::Zaltaria.Common.HintText), typeof(global::Zaltaria.Common.SlopeOnGreen), typeof(global::Zaltaria.Common.SlopeOnField), typeof(global::Zaltaria.Common.AutoBallFeed), typeof(global::Zaltaria.Common.PuttingPreview), typeof(global::Zaltaria.Common.CameraPuttingView), typeof(global::Zaltaria.Common.CameraHeight), typeof(global::Zaltaria.Common.AutoFlyBy), typeof(global::Zaltaria.Common.CameraSwingView), typeof(global::Zaltaria.Common.GridType), typeof(global::Zaltaria.Common.Language), typeof(global::Zaltaria.Common.LicenseUsage), typeof(global::Zaltaria.Common.ZaltaRiaModel), typeof(global::Zaltaria.Common.MulliganMode), typeof(global::Zaltaria.Common.VideoQuality), typeof(global::Zaltaria.Common.Advertiser), typeof(global::Zaltaria.Common.UsePassword), }, null, null));
    }
    #endregion
  }
}
