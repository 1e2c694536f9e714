/*
 * Holds the base path for publication routes and the names of the X-Forwarded proxy headers.
 */
namespace Lordetro.Em2s.Application.DataPublication.Publication
{
    public static class PublicationConsts
    {
        public const string PublicationPathBase = "/publication";

        public const string XForwardProto = "X-Forwarded-Proto";

        public const string XForwardHost = "X-Forwarded-Host";

        public const string XForwardPrefix = "X-Forwarded-Prefix";
    }
}
