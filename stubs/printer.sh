#!/bin/sh
# Stand-in for a DNP photo printer: starts cupsd when it is not running and adds the queue
# DNP-DS-RX1 with the papers of dnp.ppd, printing through CUPS-PDF to a PDF file.
pgrep -x cupsd >/dev/null || cupsd
for i in $(seq 1 40); do lpstat -r >/dev/null 2>&1 && break; sleep 0.25; done
lpadmin -p DNP-DS-RX1 -E -v cups-pdf:/ -P "$(dirname "$0")/dnp.ppd"
