<%@ WebService Language="C#" CodeBehind="v2010.1.0.0-Service1.asmx.cs" Class="DrabeRo.Service1" %>
