<%@ WebService Language="C#" Class="DropBoxService.Dropbox" %>
