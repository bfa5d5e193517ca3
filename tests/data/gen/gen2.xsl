<?xml version="1.0"?>
<xsl:stylesheet version="2.0" xmlns:xsl="http://www.w3.org/1999/XSL/Transform" xmlns:m="urn:test:model">
  <xsl:param name="OutputDir"/>
  <xsl:template match="/">
    <xsl:for-each select="//m:object">
      <xsl:message>Writing <xsl:value-of select="@name"/></xsl:message>
      <xsl:result-document href="{$OutputDir}/{@name}.txt"><xsl:value-of select="local-name()"/><xsl:text> </xsl:text><xsl:value-of select="@name"/></xsl:result-document>
    </xsl:for-each>
  </xsl:template>
</xsl:stylesheet>
