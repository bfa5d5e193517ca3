<?xml version="1.0"?>
<xsl:stylesheet version="1.0" xmlns:xsl="http://www.w3.org/1999/XSL/Transform" xmlns:m="urn:test:model"
                xmlns:sink="urn:quavetia-net:sink">
  <xsl:template match="/">
    <xsl:for-each select="//m:field[not(@type = //m:type/@name)]">
      <xsl:value-of select="sink:AddError(@type, concat('Unknown type ', @type), 'error', 'value')"/>
    </xsl:for-each>
    <xsl:for-each select="//m:module[not(m:type)]">
      <xsl:value-of select="sink:AddError(., 'Module has no types', 'warning', 'name')"/>
    </xsl:for-each>
  </xsl:template>
</xsl:stylesheet>
