<%@ WebService Language="C#" Class="TelreTor.Service2" %>
