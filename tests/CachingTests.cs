using Standard;
using Xunit;

namespace Tests
{
    public class CachingTests
    {
        /// <summary>
        /// Headers are passed as CRLF-terminated lines. An empty string gives a response with no
        /// extra headers, and by default the status is 200 OK with an empty body.
        /// </summary>
        private static string Caching(string sHeaders, string sStatus = "200 OK", string sBody = "")
        {
            return Host.Text(new CachingAnalyzer(), Host.Response(sHeaders, sBody, sStatus));
        }

        [Theory]
        [InlineData("200 OK", "HTTP/200 responses are cacheable by default")]
        [InlineData("302 Found", "HTTP/302 responses are cacheable *if* Expires or Cache-Control headers are present")]
        [InlineData("304 Not Modified", "This HTTP/304 response indicates that the existing cached response remains fresh.")]
        [InlineData("404 Not Found", "Under RFC2616, HTTP/404 responses will not be cached")]
        public void StatusCodeRules(string sStatus, string sExpected)
        {
            // StartsWith, not Contains: the status-code verdict must be the first thing in the
            // report, ahead of any header analysis.
            Assert.StartsWith(sExpected, Caching("", sStatus));
        }

        [Fact]
        public void NoLifetimeNoValidatorAndTheLearnMoreLink()
        {
            // With no headers at all, the report names both gaps (the missing lifetime and the
            // missing validators) and ends with the learn-more line.
            string s = Caching("");
            Assert.Contains("This response does not specify explicit HTTP Cache Lifetime information and does not specify a Last-Modified date.", s);
            Assert.Contains("This response contains neither an ETAG nor a Last-Modified time.", s);
            Assert.EndsWith("Learn more about caching at http://localhost/redir/?id=httpperf", s);
        }

        [Fact]
        public void ExpiresAndPragma()
        {
            // Expires supplies an explicit lifetime, so the no-lifetime sentence must be absent
            // even though no Cache-Control header is sent.
            string s = Caching("Expires: Thu, 01 Dec 2099 16:00:00 GMT\r\nPragma: no-cache, no-store\r\n");
            Assert.Contains("HTTP/1.0 Expires Header is present: Thu, 01 Dec 2099 16:00:00 GMT", s);
            Assert.Contains("Legacy Pragma Header is present: no-cache, no-store\n!! WARNING: IE supports only an EXACT match", s);
            Assert.Contains("!! WARNING: IE will only respect a Pragma: no-cache Response Header on a HTTPS response.", s);
            Assert.DoesNotContain("does not specify explicit HTTP Cache Lifetime", s);
        }

        [Fact]
        public void CacheControlDirectives()
        {
            // There are three separate Cache-Control headers. The report counts them, joins their
            // values with comma-space into one line and then explains each directive. The
            // semicolon in the first header is what raises the delimiter advice.
            string s = Caching("Cache-Control: private; public\r\nCache-Control: no-store, post-check=0\r\nCache-Control: no-cache, proxy-revalidate, must-revalidate\r\n");
            Assert.Contains("Found 3 Cache-Control headers.", s);
            Assert.Contains("HTTP/1.1 Cache-Control Header is present: private; public, no-store, post-check=0, no-cache, proxy-revalidate, must-revalidate", s);
            Assert.Contains("Cache-Control directives should be delimited by commas, not semi-colons.", s);
            Assert.Contains("\tno-store: This response MUST NOT be stored in a cache.", s);
            Assert.Contains("!! WARNING: Do NOT set post-check=0.", s);
            Assert.Contains("\tno-cache: This response MUST NOT be reused without successful revalidation", s);
            Assert.Contains("\tproxy-revalidate: After expiration, shared caches MUST contact the server", s);
            Assert.Contains("\tmust-revalidate: After expiration, the server MUST be contacted", s);
        }

        [Theory]
        [InlineData("max-age=-5", "The value is negative (-5 sec)")]
        [InlineData("max-age=0", "This resource will expire immediately. (0 sec)")]
        [InlineData("max-age=900", "This resource will expire in 15 minutes. [900 sec]")]
        [InlineData("max-age=5400", "This resource will expire in 1.5 hours. [5400 sec]")]
        [InlineData("max-age=1209600", "This resource will expire in 14 days. [1209600 sec]")]
        [InlineData("max-age=3000000000", "values greater than (2^31) seconds are forbidden")]
        [InlineData("max-age=soon", "max-age directive malformed: soon")]
        public void MaxAgeBands(string sCacheControl, string sExpected)
        {
            // Last-Modified is included so that, if max-age were ignored, the report would say No
            // explicit HTTP Cache Lifetime, as in LastModifiedHeuristic. The DoesNotContain check
            // then proves max-age was taken. The bands: 900 sec is 15 minutes, 5400 is 1.5 hours,
            // 1209600 is 14 days, and 3000000000 exceeds 2^31 = 2147483648.
            string s = Caching("Cache-Control: " + sCacheControl + "\r\nLast-Modified: Mon, 01 Jan 2001 00:00:00 GMT\r\n");
            Assert.Contains(sExpected, s);
            // Even a malformed max-age counts as an explicit lifetime.
            Assert.DoesNotContain("No explicit HTTP Cache Lifetime", s);
        }

        [Fact]
        public void AgeAgainstMaxAge()
        {
            // Age 120 against max-age 60 is expired, but Age equal to max-age (60 = 60) is not, so
            // the test needs a strictly greater Age. A non-numeric Age is reported as malformed
            // rather than skipped.
            Assert.Contains("already 120 seconds old\n\t+ This response has already EXPIRED because Age > MaxAge", Caching("Cache-Control: max-age=60\r\nAge: 120\r\n"));
            Assert.DoesNotContain("EXPIRED", Caching("Cache-Control: max-age=60\r\nAge: 60\r\n"));
            Assert.Contains("Age header malformed: old", Caching("Cache-Control: max-age=60\r\nAge: old\r\n"));
        }

        [Fact]
        public void VaryAndETag()
        {
            // Vary without * but with an ETag avoids the VARY-should-specify-ETAG advice. The
            // unquoted ETag v1 still draws the quoted-string warning, and the response is still
            // counted as having neither an ETag nor a Last-Modified time.
            string s = Caching("Vary: Accept-Encoding, Host\r\nETag: v1\r\n");
            Assert.Contains("The cache MUST contact the server to verify freshness unless", s);
            Assert.Contains("You should not send \"Vary: Host\"", s);
            Assert.DoesNotContain("Responses which VARY should specify an ETAG", s);
            Assert.Contains("HTTP/1.1 ETAG Header is present: v1\n\n\t!! WARNING: The ETAG header value MUST be a quoted-string.", s);
            Assert.Contains("This response contains neither an ETAG nor a Last-Modified time.", s);

            // Vary: * with no ETag gets both the must-contact-server explanation and the ETag
            // advice. In the last check, a weak but quoted ETag counts as a validator.
            s = Caching("Vary: *\r\n");
            Assert.Contains("\t*: The server MUST be contacted to verify the freshness of this resource.", s);
            Assert.Contains("Responses which VARY should specify an ETAG", s);
            Assert.DoesNotContain("neither an ETAG", Caching("ETag: W/\"v2\"\r\n"));
        }

        [Fact]
        public void LastModifiedHeuristic()
        {
            // The Date and Last-Modified values are ten days apart, and the expected heuristic
            // lifetime is one day ('1.00:00:00'), a tenth of that gap. The Last-Modified value
            // also satisfies the validator check.
            string s = Caching("Date: Sun, 11 Jan 2026 00:00:00 GMT\r\nLast-Modified: Thu, 01 Jan 2026 00:00:00 GMT\r\n", "200 OK");
            Assert.Contains("No explicit HTTP Cache Lifetime information was provided.", s);
            Assert.Contains("That's '1.00:00:00' so this response will heuristically expire", s);
            Assert.DoesNotContain("neither an ETAG", s);
        }

        [Fact]
        public void HtmlMetaTags()
        {
            string s = Caching("Content-Type: text/html\r\n", "200 OK", "<html><meta http-equiv=\"Expires\" content=\"0\">\n<meta http-equiv=\"Pragma\" content=\"no-store\"></html>");
            Assert.StartsWith("This response is HTML and contained a META HTTP-EQUIV Expires element: 0", s);
            Assert.Contains("contained an unsupported META HTTP-EQUIV Pragma directive: no-store", s);
            // A body that claims gzip but is not is read as it came.
            Assert.StartsWith("This response is HTML and contained a META HTTP-EQUIV Expires element: 0", Caching("Content-Type: text/html\r\nContent-Encoding: gzip\r\n", "200 OK", "<html><meta http-equiv=\"Expires\" content=\"0\"></html>"));
        }
    }
}
