-- Queues one request for example/template.rtf, written as PDF (OTYP 6) in English (1033), and its
-- trigger for the home organisation 1;1. Run it from the repository root:
--   sqlite3 run/alverel.db < example/queue-request.sql
INSERT INTO REQUESTS (IID, FIL, OTYP, LANG, FBLANG) VALUES (1, readfile('example/template.rtf'), 6, 1033, 1033);
INSERT INTO REQUESTDATA (IID, ID, PID, FLD, PPTH, IRPTH, TYP, LANG, VTXT) VALUES
    (1, 2, 1, 'Customer', '1;-1', '', 0, 1033, 'Ann Smith'),
    (1, 10, 1, 'Lines', '1;-1', '', 0, 1033, NULL),
    (1, 11, 10, 'Item', '10;1;-1', '', 0, 1033, 'Paper'),
    (1, 12, 10, 'Quantity', '10;1;-1', '', 0, 1033, '500'),
    (1, 20, 1, 'Lines', '1;-1', '', 0, 1033, NULL),
    (1, 21, 20, 'Item', '20;1;-1', '', 0, 1033, 'Ink'),
    (1, 22, 20, 'Quantity', '20;1;-1', '', 0, 1033, '2');
INSERT INTO TRIGGERS (TBB, TID, UBB, UID, HOBB, HOID, RID) VALUES (1, 1, 1, 7, 1, 1, 1);
