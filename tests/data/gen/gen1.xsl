<?xml version="1.0"?>
<xsl:stylesheet version="1.0" xmlns:xsl="http://www.w3.org/1999/XSL/Transform" xmlns:m="urn:test:model">
  <xsl:output method="text"/>
  <xsl:param name="Namespace"/>
  <xsl:param name="Namespace-desc" select="'none'"/>
  <xsl:param name="Selection" select="''"/>
  <xsl:template match="/">
    <xsl:message>Listing objects</xsl:message>
    <xsl:value-of select="concat('namespace ', $Namespace, ' (', $Namespace-desc, ')&#10;')"/>
    <xsl:for-each select="/*/m:module[$Selection = '' or contains($Selection, @baseUri)]/m:object">
      <xsl:value-of select="concat('object ', @name, '&#10;')"/>
    </xsl:for-each>
  </xsl:template>
</xsl:stylesheet>
