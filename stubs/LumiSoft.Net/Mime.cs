// Stand-in for the LumiSoft.Net library (not served by any registry): the MIME members
// ZentaTorAPE calls, handing on to MimeKit.
using System.Collections.Generic;
using System.IO;

namespace LumiSoft.Net.Mime
{
    public class Mime
    {
        private Mime(MimeEntity mainEntity, MimeEntity[] mimeEntities)
        {
            MainEntity = mainEntity;
            MimeEntities = mimeEntities;
        }

        /// <summary>The top entity, described by the header lines at the start of the data.</summary>
        public MimeEntity MainEntity { get; }

        /// <summary>
        /// Every entity in document order, depth first: MainEntity itself first, then each part,
        /// with the parts of a nested multipart right after it.
        /// </summary>
        public MimeEntity[] MimeEntities { get; }

        /// <summary>
        /// Parses a whole entity: header lines, an empty line, then the body. The boundary comes
        /// from the leading Content-Type line, which the caller puts before the SIP body.
        /// </summary>
        public static Mime Parse(byte[] data)
        {
            MimeKit.MimeEntity root;
            using (var stream = new MemoryStream(data))
            {
                root = MimeKit.MimeEntity.Load(stream);
            }
            var all = new List<MimeEntity>();
            Add(root, all);
            return new Mime(all[0], all.ToArray());
        }

        private static void Add(MimeKit.MimeEntity entity, List<MimeEntity> all)
        {
            all.Add(new MimeEntity(entity));
            var multipart = entity as MimeKit.Multipart;
            if (multipart != null)
            {
                foreach (MimeKit.MimeEntity part in multipart)
                {
                    Add(part, all);
                }
            }
        }
    }

    public class MimeEntity
    {
        internal MimeEntity(MimeKit.MimeEntity entity)
        {
            ContentTypeString = entity.ContentType.MimeType.ToLowerInvariant();
            ContentType_Boundary = entity.ContentType.Boundary;
            ContentID = entity.Headers[MimeKit.HeaderId.ContentId];
            var data = new MemoryStream();
            var part = entity as MimeKit.MimePart;
            var message = entity as MimeKit.MessagePart;
            if (part != null && part.Content != null)
            {
                part.Content.DecodeTo(data);
            }
            else if (message != null && message.Message != null)
            {
                message.Message.WriteTo(data);
            }
            Data = data.ToArray();
        }

        /// <summary>The media type alone, lower case, without parameters: "application/rlmi+xml".</summary>
        public string ContentTypeString { get; }

        /// <summary>The Content-Type boundary parameter, or null when there is none.</summary>
        public string ContentType_Boundary { get; }

        /// <summary>The Content-ID header as sent, angle brackets included, or null when absent.</summary>
        public string ContentID { get; }

        /// <summary>The body with any Content-Transfer-Encoding undone; empty for a multipart.</summary>
        public byte[] Data { get; }
    }
}
