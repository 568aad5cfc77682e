<%@ Page Language="C#" AutoEventWireup="false" Inherits="mControl.delDev" %>
