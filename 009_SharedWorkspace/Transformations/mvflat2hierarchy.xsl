<?xml version="1.0" encoding="utf-8"?>
<!-- Written for this project from 011's ConvertToFlatXml, which stores each XML part flat: every element a
     direct child of the root, with an OId, tied to its former parent by Owner.ref; a ".list" wrapper is
     dropped and its parent keeps the listed elements' OIds, joined by ";", in an attribute of the
     wrapper's name. This puts the elements back under their parents (FileIOAction.CopyToStream). -->
<xsl:stylesheet version="1.0" xmlns:xsl="http://www.w3.org/1999/XSL/Transform">
  <xsl:output method="xml" encoding="utf-8" indent="yes"/>
  <xsl:key name="owner" match="/*/*" use="@Owner.ref"/>

  <!-- The root, with the elements that have no owner. -->
  <xsl:template match="/*">
    <xsl:copy>
      <xsl:copy-of select="@*"/>
      <xsl:apply-templates select="*[not(@Owner.ref)]"/>
    </xsl:copy>
  </xsl:template>

  <!-- An element: its attributes, each list again as a wrapper with its elements in list order, then the
       elements it owns outside any list (and any children it was stored with). -->
  <xsl:template match="/*/*">
    <xsl:variable name="lists" select="@*[substring(name(), string-length(name()) - 4) = '.list']"/>
    <xsl:variable name="listed">;<xsl:for-each select="$lists"><xsl:value-of select="."/>;</xsl:for-each></xsl:variable>
    <xsl:copy>
      <xsl:copy-of select="@*[name() != 'Owner.ref' and substring(name(), string-length(name()) - 4) != '.list']"/>
      <xsl:for-each select="$lists">
        <xsl:variable name="list" select="concat(';', ., ';')"/>
        <xsl:element name="{name()}">
          <xsl:apply-templates select="key('owner', ../@OId)[contains($list, concat(';', @OId, ';'))]">
            <xsl:sort select="string-length(substring-before($list, concat(';', @OId, ';')))" data-type="number"/>
          </xsl:apply-templates>
        </xsl:element>
      </xsl:for-each>
      <xsl:apply-templates select="key('owner', @OId)[not(contains($listed, concat(';', @OId, ';')))]"/>
      <xsl:copy-of select="*"/>
    </xsl:copy>
  </xsl:template>
</xsl:stylesheet>
