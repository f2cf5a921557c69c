// Stand-in for the Independentsoft.Sip library (not served by any registry): the response
// classes ZentaTorAPE creates; each default constructor sets the status code and reason phrase.
// Written from ZentaTorAPE's calls.
namespace Independentsoft.Sip.Responses
{
    public class OK : Response
    {
        public OK()
            : base(200, "OK")
        {
        }
    }

    public class Accepted : Response
    {
        public Accepted()
            : base(202, "Accepted")
        {
        }
    }

    public class BadRequest : Response
    {
        public BadRequest()
            : base(400, "Bad Request")
        {
        }
    }

    public class Forbidden : Response
    {
        public Forbidden()
            : base(403, "Forbidden")
        {
        }
    }

    public class RequestPending : Response
    {
        public RequestPending()
            : base(491, "Request Pending")
        {
        }
    }
}
