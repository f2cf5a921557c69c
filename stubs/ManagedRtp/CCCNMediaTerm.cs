// Plain stand-in for the native record of the media engine behind ManagedRtp.RtpStack (its native
// code is not in the sources): 1776 bytes of storage that RtpStack allocates through Module1.
using System.Runtime.InteropServices;

[StructLayout(LayoutKind.Sequential, Size = 1776)]
internal struct CCCNMediaTerm
{
}
