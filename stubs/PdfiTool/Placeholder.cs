namespace pdfitool.text { }
