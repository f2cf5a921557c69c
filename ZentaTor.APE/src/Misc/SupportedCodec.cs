/*
 * Lists the codecs the RTP layer can select, plus an autodetect choice.
 */
namespace ZentaTor.APE.Misc
{
    public enum SupportedCodec
    {
        G711ULaw = 0,
        G711ALaw = 8,
        G729A = 18,
        Autodetect = 19
    }
}
