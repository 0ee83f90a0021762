# Stand-in for the delivery service (a server that commands WindowsClient), for this machine only.
# Usage: python3 stubs/service.py PORT FOLDER. It answers GET ?devID=...&M=... on 127.0.0.1:PORT
# from the files that a user puts in FOLDER, and prints each request it gets:
#   request.xml    the device's open delivery request, <DeliveryData> items with RowID, Row,
#                  Cell, Count and Status; edit a Status to change it, delete the file to close it.
#   jobs/<RowID>   one command for the device each, such as Test{2_3}; done once acknowledged.
import os
import sys
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import parse_qs, urlparse
from xml.etree import ElementTree
from xml.sax.saxutils import escape

folder = sys.argv[2]
jobs = os.path.join(folder, "jobs")
request = os.path.join(folder, "request.xml")


def read(path):
    if not os.path.exists(path):
        return ""
    with open(path, encoding="utf-8") as file:
        return file.read()


def information():
    # The statuses of the open request's items; nothing once it is closed.
    if not os.path.exists(request):
        return ""
    items = ElementTree.parse(request).getroot().iter("DeliveryData")
    return "<DeliveryInformation>" + "".join("<Item><RowID>%s</RowID><Status>%s</Status></Item>" % (
        escape(item.findtext("RowID")), escape(item.findtext("Status"))) for item in items) + "</DeliveryInformation>"


class Service(BaseHTTPRequestHandler):
    def do_GET(self):
        query = parse_qs(urlparse(self.path).query)
        method = query.get("M", [""])[0]
        try:
            if method == "GetJob":
                body = "".join("<Job><RowID>%s</RowID><CommandText>%s</CommandText></Job>" % (
                    escape(name), escape(read(os.path.join(jobs, name)).strip())) for name in sorted(os.listdir(jobs)))
                body = body and "<Jobs>" + body + "</Jobs>"
            elif method == "SetCompleateCommand":
                os.remove(os.path.join(jobs, os.path.basename(query["rid"][0])))
                body = ""
            elif method == "GetDeliveryRequests":
                body = read(request)
            elif method == "GetDeliveryInformation":
                body = information()
            else:
                return self.send_error(400, "Unknown method " + method)
        except (OSError, KeyError, ElementTree.ParseError) as error:
            return self.send_error(500, str(error))
        data = body.encode("utf-8")
        self.send_response(200)
        self.send_header("Content-Type", "text/xml; charset=utf-8")
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)


os.makedirs(jobs, exist_ok=True)
ThreadingHTTPServer(("127.0.0.1", int(sys.argv[1])), Service).serve_forever()
