<%@ WebService Language="C#" Class="mControl.WebService.mServer" %>
