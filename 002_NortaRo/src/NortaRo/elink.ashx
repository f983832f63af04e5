<%@ WebHandler Language="C#" Class="NortaRo.elink" %>
