<?xml version="1.0" encoding="utf-8"?>
<!-- A template's presentationxml (<template><text><![CDATA[html]]></text></template>) as an HTML page. -->
<xsl:stylesheet version="1.0" xmlns:xsl="http://www.w3.org/1999/XSL/Transform">
  <xsl:output method="html" encoding="utf-8" />
  <xsl:template match="/">
    <html>
      <head>
        <title>$$$title$$$</title>
        $$$styles$$$
      </head>
      <body>
        <xsl:value-of select="template/text" disable-output-escaping="yes" />
      </body>
    </html>
  </xsl:template>
</xsl:stylesheet>
