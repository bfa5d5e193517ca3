<?xml version="1.0"?>
<!-- Reports each reference in the current file (the file parameter, against the baseUri marks)
     to a definition that doesn't exist: an attribute refers to a definition when its local name
     is the local name of elements with a name attribute, and its value names one of them. -->
<xsl:stylesheet version="1.0" xmlns:xsl="http://www.w3.org/1999/XSL/Transform"
                xmlns:sink="urn:quavetia-net:sink" exclude-result-prefixes="sink">
  <xsl:param name="file"/>
  <xsl:variable name="definitions" select="//*[@name]"/>

  <xsl:template match="/">
    <xsl:for-each select="/*/*[@baseUri = $file]//@*">
      <xsl:variable name="kind" select="local-name()"/>
      <xsl:if test="$definitions[local-name() = $kind] and not($definitions[local-name() = $kind][@name = current()])">
        <xsl:value-of select="sink:AddError(., concat('No ', $kind, ' named ', ., ' is defined.'), 'error', 'value')"/>
      </xsl:if>
    </xsl:for-each>
  </xsl:template>
</xsl:stylesheet>
