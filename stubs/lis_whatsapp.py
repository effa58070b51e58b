#!/usr/bin/env python3
# Stand-in for the two web servers that ws_whatsapp calls, for runs and tests on this machine:
#  - the LIS report page behind sms_whatsapp_setup.ReportLink: GET /report?TestID=1,2 answers a small PDF naming the tests
#    (sent chunked, with no length, where chunked=1 is asked);
#  - the WhatsApp API behind sms_whatsapp_setup.APILink: GET /api/send?user=&pass=&mobile=&text=&link=&name=
#    checks the account, a 10-digit mobile, a text and a report link, appends the message to the outbox file
#    and answers its id; it answers -1 where any of them is missing or wrong.
# Usage: python3 stubs/lis_whatsapp.py [port] [outbox file]   (defaults 8089, /tmp/ws_whatsapp/outbox.txt)
import re
import sys
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import urlsplit, parse_qs

USER, PASSWORD = "lisuser", "lispass"
PORT = int(sys.argv[1]) if len(sys.argv) > 1 else 8089
OUTBOX = sys.argv[2] if len(sys.argv) > 2 else "/tmp/ws_whatsapp/outbox.txt"


def make_pdf(text):
    stream = "BT /F1 14 Tf 50 780 Td (%s) Tj ET" % text
    objects = [
        "<< /Type /Catalog /Pages 2 0 R >>",
        "<< /Type /Pages /Kids [3 0 R] /Count 1 >>",
        "<< /Type /Page /Parent 2 0 R /MediaBox [0 0 595 842] /Contents 4 0 R /Resources << /Font << /F1 5 0 R >> >> >>",
        "<< /Length %d >>\nstream\n%s\nendstream" % (len(stream), stream),
        "<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica >>",
    ]
    out = "%PDF-1.4\n"
    offsets = []
    for i, body in enumerate(objects, 1):
        offsets.append(len(out))
        out += "%d 0 obj\n%s\nendobj\n" % (i, body)
    xref = len(out)
    out += "xref\n0 %d\n0000000000 65535 f \n" % (len(objects) + 1)
    out += "".join("%010d 00000 n \n" % o for o in offsets)
    out += "trailer\n<< /Size %d /Root 1 0 R >>\nstartxref\n%d\n%%%%EOF\n" % (len(objects) + 1, xref)
    return out.encode("latin-1")


class Handler(BaseHTTPRequestHandler):
    protocol_version = "HTTP/1.1"

    def answer(self, status, body, ctype="text/plain", chunked=False):
        self.send_response(status)
        self.send_header("Content-Type", ctype)
        self.send_header(*(("Transfer-Encoding", "chunked") if chunked else ("Content-Length", str(len(body)))))
        self.end_headers()
        self.wfile.write(b"%x\r\n%s\r\n0\r\n\r\n" % (len(body), body) if chunked else body)

    def do_GET(self):
        url = urlsplit(self.path)
        q = {k: v[0].strip() for k, v in parse_qs(url.query).items()}
        if url.path == "/report":
            tests = [t for t in re.split(r"[,\s]+", q.get("TestID", "")) if t]
            if not tests:
                return self.answer(400, b"no test id")
            return self.answer(200, make_pdf("Lab report, tests " + ", ".join(tests)), "application/pdf", "chunked" in q)
        if url.path == "/api/send":
            ok = (q.get("user") == USER and q.get("pass") == PASSWORD and re.fullmatch(r"\d{10}", q.get("mobile", ""))
                  and q.get("text") and q.get("link"))
            if not ok:
                return self.answer(200, b"-1")
            with open(OUTBOX, "a+", encoding="utf-8") as f:
                f.seek(0)
                msg_id = len(f.readlines()) + 1
                f.write("\t".join([q["mobile"], q["text"], q["link"], q.get("name", "")]) + "\n")
            return self.answer(200, str(msg_id).encode())
        self.answer(404, b"not found")


if __name__ == "__main__":
    ThreadingHTTPServer(("127.0.0.1", PORT), Handler).serve_forever()
