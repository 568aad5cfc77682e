<?xml version="1.0"?>
<xsl:stylesheet version="1.0" xmlns:xsl="http://www.w3.org/1999/XSL/Transform">
  <xsl:output method="html" omit-xml-declaration="yes" />
  <xsl:param name="style" />
  <xsl:param name="licensedTo" />
  <xsl:param name="version" />
  <xsl:param name="build" />
  <xsl:template match="/settings">
    <h2><xsl:value-of select="title" /></h2>
    <p>Licensed to: <span id="licensedTo"><xsl:value-of select="$licensedTo" /></span></p>
    <p>Version: <span id="version"><xsl:value-of select="$version" /></span> (build <xsl:value-of select="$build" />)</p>
    <p>Style: <xsl:value-of select="$style" /></p>
  </xsl:template>
</xsl:stylesheet>
