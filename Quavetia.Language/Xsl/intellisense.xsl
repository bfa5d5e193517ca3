<?xml version="1.0"?>
<!-- Completion, go to definition and quick info for an attribute that refers to a definition: a
     definition is an element with a name attribute, and an attribute refers to it when the
     attribute's local name is the definition element's local name and its value is the name. -->
<xsl:stylesheet version="1.0" xmlns:xsl="http://www.w3.org/1999/XSL/Transform"
                xmlns:decl="urn:quavetia-net:declarations" exclude-result-prefixes="decl">
  <xsl:output method="text"/>
  <xsl:param name="command"/>
  <xsl:param name="context" select="/.."/>
  <xsl:param name="xpath" select="''"/>
  <xsl:param name="value" select="''"/>

  <!-- the local name of the attribute: the context itself, or the last step of the unresolved path -->
  <xsl:variable name="attr">
    <xsl:choose>
      <xsl:when test="$xpath = '' and count($context | $context/../@*) = count($context/../@*)">
        <xsl:value-of select="local-name($context)"/>
      </xsl:when>
      <xsl:otherwise>
        <xsl:call-template name="local-name">
          <xsl:with-param name="path" select="$xpath"/>
        </xsl:call-template>
      </xsl:otherwise>
    </xsl:choose>
  </xsl:variable>
  <xsl:variable name="definitions" select="//*[local-name() = $attr][@name]"/>

  <xsl:template match="/">
    <xsl:choose>
      <xsl:when test="$command = 'get-decl' and $definitions">
        <xsl:value-of select="decl:AddMembers($definitions)"/>
      </xsl:when>
      <xsl:when test="$command = 'goto-defn' and $definitions[@name = $value]">
        <xsl:value-of select="decl:GoTo($definitions[@name = $value][1])"/>
      </xsl:when>
      <xsl:when test="$command = 'get-desc'">
        <xsl:value-of select="$definitions[@name = $value][1]/@description"/>
      </xsl:when>
    </xsl:choose>
  </xsl:template>

  <xsl:template name="local-name">
    <xsl:param name="path"/>
    <xsl:choose>
      <xsl:when test="contains($path, '/')">
        <xsl:call-template name="local-name">
          <xsl:with-param name="path" select="substring-after($path, '/')"/>
        </xsl:call-template>
      </xsl:when>
      <xsl:when test="contains($path, ':')">
        <xsl:value-of select="substring-after($path, ':')"/>
      </xsl:when>
      <xsl:otherwise>
        <xsl:value-of select="translate($path, '@', '')"/>
      </xsl:otherwise>
    </xsl:choose>
  </xsl:template>
</xsl:stylesheet>
