-- Logo veritabanı yerine geçen şemaya (logo-sema.sql) örnek firma 901 / dönem 01: açık borcu ve
-- alacağı olan birkaç müşteri. PAYTRANS: SIGN 0 borç, 1 alacak; MODULENR 4 fatura, 7 banka.

INSERT INTO L_CAPIFIRM (NR, NAME, TAXNR) VALUES (901, 'ORNEK TICARET A.S.', '1234567890');
INSERT INTO L_CAPIPERIOD (FIRMNR, NR, BEGDATE, ENDDATE, ACTIVE) VALUES (901, 1, '2026-01-01', '2026-12-31', 1);

INSERT INTO LG_901_CLCARD (CODE, DEFINITION_, CARDTYPE, SPECODE, TRADINGGRP, COUNTRY) VALUES
  ('120.001', 'Akin Gida Ltd. Sti.', 1, 'BOLGE1', 'TOPTAN', 'TURKIYE'),
  ('120.002', 'Bora Yapi A.S.', 1, 'BOLGE1', 'PERAKENDE', 'TURKIYE'),
  ('120.003', 'Ceren Tekstil', 1, 'BOLGE2', 'TOPTAN', 'TURKIYE'),
  ('120.004', 'Deniz Dis Ticaret', 3, 'BOLGE2', 'IHRACAT', 'ALMANYA'),
  ('120.005', 'Ege Mobilya', 1, 'BOLGE1', 'TOPTAN', 'TURKIYE');

INSERT INTO LG_901_BANKACC (CODE, DEFINITION_) VALUES ('102.01', 'Ornek Bankasi TL');
INSERT INTO LG_901_EMUHACC (CODE, DEFINITION_, ACCTYPE) VALUES ('120', 'Alicilar', 1), ('600', 'Yurt Ici Satislar', 1);
INSERT INTO LG_901_PROJECT (CODE, NAME) VALUES ('PRJ-01', 'Genel');

-- Satış faturaları (TRCODE 8); 6 numaralı fatura iptal.
INSERT INTO LG_901_01_INVOICE (TRCODE, FICHENO, DATE_, CLIENTREF, NETTOTAL, TOTALVAT, GROSSTOTAL, CANCELLED) VALUES
  (8, 'F-0001', '2026-01-10', 1, 833.33, 166.67, 1000, 0),
  (8, 'F-0002', '2026-02-05', 1, 416.67, 83.33, 500, 0),
  (8, 'F-0003', '2026-01-20', 2, 250, 50, 300, 0),
  (8, 'F-0004', '2026-03-01', 3, 625, 125, 750, 0),
  (8, 'F-0005', '2026-02-10', 5, 500, 100, 600, 0),
  (8, 'F-0006', '2026-02-12', 5, 200, 40, 240, 1);
INSERT INTO LG_901_01_BNFICHE (FICHENO, DATE_, TRCODE, CREDITTOT) VALUES
  ('B-0001', '2026-02-01', 3, 800), ('B-0002', '2026-03-01', 3, 400), ('B-0003', '2026-02-15', 3, 250),
  ('B-0004', '2026-02-20', 3, 100), ('B-0005', '2026-03-05', 3, 1000);

-- Ödeme satırları. 120.002'nin faturası 100 TL kısmen kapanmış; 120.004 dövizli (TRCURR 1);
-- 120.005'in alacağı ödeme türü 7 (varsayılan olarak hariç) ve iptal faturaya bağlı bir borcu var.
INSERT INTO LG_901_01_PAYTRANS (CARDREF, DATE_, PROCDATE, MODULENR, TRCODE, FICHEREF, SIGN, TOTAL, PAID, TRCURR, PAYMENTTYPE) VALUES
  (1, '2026-01-10', '2026-01-10', 4, 8, 1, 0, 1000, 0, 0, 0),
  (1, '2026-02-05', '2026-02-05', 4, 8, 2, 0, 500, 0, 0, 0),
  (1, '2026-02-01', '2026-02-01', 7, 3, 1, 1, 800, 0, 0, 0),
  (1, '2026-03-01', '2026-03-01', 7, 3, 2, 1, 400, 0, 0, 0),
  (2, '2026-01-20', '2026-01-20', 4, 8, 3, 0, 300, 100, 0, 0),
  (2, '2026-02-15', '2026-02-15', 7, 3, 3, 1, 250, 0, 0, 0),
  (3, '2026-03-01', '2026-03-01', 4, 8, 4, 0, 750, 0, 0, 0),
  (4, '2026-02-01', '2026-02-01', 5, 38, 0, 0, 100, 0, 1, 0),
  (4, '2026-02-20', '2026-02-20', 7, 3, 4, 1, 40, 0, 1, 0),
  (5, '2026-02-10', '2026-02-10', 4, 8, 5, 0, 600, 0, 0, 0),
  (5, '2026-02-12', '2026-02-12', 4, 8, 6, 0, 240, 0, 0, 0),
  (5, '2026-03-05', '2026-03-05', 7, 3, 5, 1, 1000, 0, 0, 7);
