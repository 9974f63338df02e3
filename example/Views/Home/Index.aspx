<%@ Page Language="C#" Inherits="System.Web.Mvc.ViewPage" %>
<!DOCTYPE html>
<html>
<head>
    <title>WebBinding example</title>
</head>
<body>
    <p>Text: <input data-bind="value: text, valueUpdate: 'input'" /> <span data-bind="text: text"></span></p>
    <ul data-bind="foreach: items">
        <li><input data-bind="value: name" /></li>
    </ul>
    <button data-bind="click: addItem">Add an item</button>
    <script src="<%= Url.Content("~/Scripts/knockout.js") %>"></script>
    <script><%= ViewData["BinderScript"] %></script>
    <script>
        vm.addItem = function () { vm.items.push(createBoundObject(vm, "items")); };
        ko.applyBindings(vm);
    </script>
</body>
</html>
