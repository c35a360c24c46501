<?xml version="1.0" encoding="utf-8"?>
<!-- Copies a document with every element name in upper case (namespaces dropped); attributes,
     text, comments and processing instructions are copied as they are. AndoToAlredorCueConverter
     loads it from the assembly folder before reading an ANDOXML cue point. -->
<xsl:stylesheet version="1.0" xmlns:xsl="http://www.w3.org/1999/XSL/Transform">
  <xsl:variable name="lower" select="'abcdefghijklmnopqrstuvwxyz'" />
  <xsl:variable name="upper" select="'ABCDEFGHIJKLMNOPQRSTUVWXYZ'" />

  <xsl:template match="*">
    <xsl:element name="{translate(local-name(), $lower, $upper)}">
      <xsl:apply-templates select="@*|node()" />
    </xsl:element>
  </xsl:template>

  <xsl:template match="@*|text()|comment()|processing-instruction()">
    <xsl:copy />
  </xsl:template>
</xsl:stylesheet>
