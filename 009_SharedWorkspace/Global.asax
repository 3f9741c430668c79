<%@ Application Inherits="SharedWorkspace.SharedWorspaceApplication" Language="C#" %>
