<?xml version="1.0"?>
<!-- The object browser's lists of a project model, its reference lists and the nodes to rename.
     A definition is an element with a name attribute; an attribute refers to it when the
     attribute's local name is the definition element's local name and its value is the name. -->
<xsl:stylesheet version="1.0" xmlns:xsl="http://www.w3.org/1999/XSL/Transform"
                xmlns:lib="urn:quavetia-net:library" exclude-result-prefixes="lib">
  <xsl:param name="context" select="/"/>
  <xsl:param name="renameContext" select="/.."/>

  <!-- list types and categories of the object browser -->
  <xsl:variable name="LLT_CLASSES" select="4"/>
  <xsl:variable name="LLT_MEMBERS" select="8"/>
  <xsl:variable name="LLT_REFERENCES" select="8192"/>
  <xsl:variable name="LC_LISTTYPE" select="6"/>
  <xsl:variable name="OBDS_NAME" select="1"/>
  <xsl:variable name="OBDS_MISC" select="0"/>

  <xsl:template match="/">
    <xsl:choose>
      <xsl:when test="$renameContext">
        <xsl:variable name="name" select="$renameContext/ancestor-or-self::*[1]"/>
        <xsl:value-of select="lib:SetRenameNodes($renameContext | //@*[local-name() = local-name($name)][. = $renameContext])"/>
      </xsl:when>
      <xsl:when test="lib:GetSymbolType() = $LLT_REFERENCES">
        <xsl:variable name="definition" select="$context/ancestor-or-self::*[1]"/>
        <xsl:for-each select="//@*[local-name() = local-name($definition)][. = $definition/@name]">
          <xsl:variable name="i" select="lib:AddNewNode($LLT_REFERENCES)"/>
          <xsl:value-of select="lib:SetName($i, concat(local-name(..), ' ', ../@name, ' (', local-name(), '=&quot;', ., '&quot;)'))"/>
          <xsl:value-of select="lib:SetSourceContext($i, .)"/>
        </xsl:for-each>
      </xsl:when>
      <xsl:otherwise>
        <xsl:for-each select="$context">
          <xsl:apply-templates select="*" mode="definitions"/>
        </xsl:for-each>
      </xsl:otherwise>
    </xsl:choose>
  </xsl:template>

  <!-- the nearest definitions below a node -->
  <xsl:template match="*" mode="definitions">
    <xsl:apply-templates select="*" mode="definitions"/>
  </xsl:template>

  <xsl:template match="*[@name]" mode="definitions">
    <xsl:variable name="type">
      <xsl:choose>
        <xsl:when test=".//*[@name]"><xsl:value-of select="$LLT_CLASSES"/></xsl:when>
        <xsl:otherwise><xsl:value-of select="$LLT_MEMBERS"/></xsl:otherwise>
      </xsl:choose>
    </xsl:variable>
    <xsl:variable name="i" select="lib:AddNewNode(number($type))"/>
    <xsl:if test="$i &gt;= 0">
      <xsl:value-of select="lib:SetName($i, string(@name))"/>
      <xsl:value-of select="lib:SetCategory($i, $LC_LISTTYPE, number($type))"/>
      <xsl:value-of select="lib:SetSourceContext($i, .)"/>
      <xsl:value-of select="lib:SetChildContext($i, .)"/>
      <xsl:value-of select="lib:AddDescription($i, concat(local-name(), ' ', @name), $OBDS_NAME)"/>
      <xsl:if test="@description">
        <xsl:value-of select="lib:AddDescription($i, concat('&#10;', @description), $OBDS_MISC)"/>
      </xsl:if>
    </xsl:if>
  </xsl:template>
</xsl:stylesheet>
