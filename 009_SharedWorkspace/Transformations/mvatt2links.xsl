<?xml version="1.0" encoding="utf-8"?>
<!-- Written for this project from 011's FileIOAction.CopyToStream: for an export, the document's references
     to its attached files (an attribute naming a part in one of the document's folders, which 011 names
     with a backslash, e.g. "attachments\notes.txt") become links: the parameter docurl (the part download
     api/file/GetPart?Id=<document>&Part=) followed by the part name. Everything else is copied. -->
<xsl:stylesheet version="1.0" xmlns:xsl="http://www.w3.org/1999/XSL/Transform">
  <xsl:output method="xml" encoding="utf-8" indent="yes"/>
  <xsl:param name="docurl"/>

  <xsl:template match="@*|node()">
    <xsl:copy>
      <xsl:apply-templates select="@*|node()"/>
    </xsl:copy>
  </xsl:template>

  <xsl:template match="@*[contains(., '\') and not(contains(., ':'))]">
    <xsl:attribute name="{name()}">
      <xsl:value-of select="concat($docurl, .)"/>
    </xsl:attribute>
  </xsl:template>
</xsl:stylesheet>
