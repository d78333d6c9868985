<?xml version="1.0" encoding="utf-8"?>
<!-- Translation worksheet: one CSV row per string of a string table (.resx): the key, the English text
     and the table it comes from, with the trailing comma of the worksheet's rows (key,"text","Strings",).
     Quotes in the text are doubled. -->
<xsl:stylesheet version="1.0" xmlns:xsl="http://www.w3.org/1999/XSL/Transform">
  <xsl:output method="text" encoding="utf-8" />

  <xsl:template match="/">
    <xsl:for-each select="root/data">
      <xsl:value-of select="@name" />
      <xsl:text>,"</xsl:text>
      <xsl:call-template name="quoted">
        <xsl:with-param name="text" select="value" />
      </xsl:call-template>
      <xsl:text>","Strings",&#13;&#10;</xsl:text>
    </xsl:for-each>
  </xsl:template>

  <xsl:template name="quoted">
    <xsl:param name="text" />
    <xsl:choose>
      <xsl:when test="contains($text, '&quot;')">
        <xsl:value-of select="substring-before($text, '&quot;')" />
        <xsl:text>""</xsl:text>
        <xsl:call-template name="quoted">
          <xsl:with-param name="text" select="substring-after($text, '&quot;')" />
        </xsl:call-template>
      </xsl:when>
      <xsl:otherwise>
        <xsl:value-of select="$text" />
      </xsl:otherwise>
    </xsl:choose>
  </xsl:template>
</xsl:stylesheet>
