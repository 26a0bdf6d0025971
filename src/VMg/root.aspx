<%@ Page Language="C#" %><?xml version="1.0" encoding="utf-8"?>
<vxml version="2.0" />
