<%@ WebService Language="C#" CodeBehind="FENMETROPadokService.asmx.cs" Class="FENMETRO.CallPadokWS.FENMETROPadokService" %>
