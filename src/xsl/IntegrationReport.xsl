<?xml version="1.0" encoding="utf-8"?>
<!-- Turns the IntegrationReport XML into one HTML page. -->
<xsl:stylesheet version="1.0" xmlns:xsl="http://www.w3.org/1999/XSL/Transform">
  <xsl:output method="html" indent="yes" />
  <xsl:template match="/IntegrationReport">
    <html>
      <head><title>Integration Report: <xsl:value-of select="@BranchName" /></title></head>
      <body>
        <h1>Integration Report</h1>
        <table border="1">
          <tr><th>Branch</th><td><xsl:value-of select="@BranchName" /></td></tr>
          <tr><th>Workspace</th><td><xsl:value-of select="@Workspace" /></td></tr>
          <tr><th>Port</th><td><xsl:value-of select="@Port" /></td></tr>
          <tr><th>User</th><td><xsl:value-of select="@User" /></td></tr>
          <tr><th>Time</th><td><xsl:value-of select="@Time" /></td></tr>
          <tr><th>Last Changelist</th><td><xsl:value-of select="@LastChangelist" /></td></tr>
        </table>
        <h2>Resolved Files</h2>
        <table border="1">
          <tr><th>Target</th><th>Source</th><th>Revisions</th><th>Status</th><th>Yours</th><th>Theirs</th><th>Both</th><th>Conflicting</th><th>Changelists</th></tr>
          <xsl:for-each select="ResolveRecords/ResolveRecord">
            <tr>
              <td><xsl:value-of select="@TargetFile" /></td>
              <td><xsl:value-of select="@SourceFile" /></td>
              <td><xsl:value-of select="@StartRevision" /> - <xsl:value-of select="@EndRevision" /></td>
              <td><xsl:value-of select="@ResolveStatus" /></td>
              <td><xsl:value-of select="ResolveChanges/@Yours" /></td>
              <td><xsl:value-of select="ResolveChanges/@Theirs" /></td>
              <td><xsl:value-of select="ResolveChanges/@Both" /></td>
              <td><xsl:value-of select="ResolveChanges/@Conflict" /></td>
              <td><xsl:for-each select="Changelists/Changelist"><xsl:value-of select="." /><xsl:text> </xsl:text></xsl:for-each></td>
            </tr>
          </xsl:for-each>
        </table>
        <h2>Changelists</h2>
        <table border="1">
          <tr><th>Changelist</th><th>User</th><th>Bug</th><th>Description</th><th>Files</th></tr>
          <xsl:for-each select="ChangelistRecords/ChangelistRecord">
            <tr>
              <td><xsl:value-of select="@ChangelistNumber" /></td>
              <td><xsl:value-of select="@User" /></td>
              <td><xsl:value-of select="@BugNumber" /></td>
              <td><xsl:value-of select="@Description" /></td>
              <td>
                <xsl:for-each select="Files/File">
                  <xsl:value-of select="@DepotFile" />#<xsl:value-of select="@Revision" /> (<xsl:value-of select="@Action" /><xsl:if test="@IsIntegrated = 'true'">, integrated</xsl:if>)<br />
                </xsl:for-each>
              </td>
            </tr>
          </xsl:for-each>
        </table>
        <h2>Bugs</h2>
        <table border="1">
          <tr><th>Bug</th><th>Changelists</th></tr>
          <xsl:for-each select="BugRecords/BugRecord">
            <tr>
              <td><xsl:value-of select="@BugNumber" /></td>
              <td><xsl:for-each select="ChangelistNumbers/Changelist"><xsl:value-of select="." /><xsl:text> </xsl:text></xsl:for-each></td>
            </tr>
          </xsl:for-each>
        </table>
        <h2>Remaining Differences</h2>
        <table border="1">
          <tr><th>Source</th><th>Destination</th></tr>
          <xsl:for-each select="DiffRecords/DiffRecord">
            <tr><td><xsl:value-of select="@SourceFile" /></td><td><xsl:value-of select="@DestFile" /></td></tr>
          </xsl:for-each>
        </table>
      </body>
    </html>
  </xsl:template>
</xsl:stylesheet>
