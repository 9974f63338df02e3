/*---
 WebBinding client: binds client objects to server objects, both ways.
 BinderDefinitions.GetBinderScript renames the constructor, sets the application root url and minimizes this script:
 the comments are in this form, every statement ends with a semicolon, and no line ends between two words.
 The dedicated implementation sets on the binder object: createBoundValue(v), createBoundArray(a),
 getBoundValue(b), setBoundValue(b, v) and observeBoundValue(b, f).
---*/
function _WebBindingBinderClient_(pageId) {
    var self = this;
    var _rootBindingObjects_ = [];
    var isApplyingServerChanges = false;

    self.pageId = pageId;

    /*--- The mapping of an element of a bound array: the element itself (one mapping with no name), or an object of the mapped properties. ---*/
    var getElementMapping = function (m) {
        if (m.CEM.length === 1 && m.CEM[0].PP === "") {
            return m.CEM[0];
        }
        return { PP: "", SPM: m.CEM, CEM: [], IC: false };
    };

    var joinPropertyPath = function (path, name) {
        return path === "" ? name : path + "." + name;
    };

    /*--- Adds to res an entry {_propPath_, v, m} for each bound value and array under b: its client path, the bound value and its mapping. ---*/
    var _getSubPropertiesPathes_ = function (b, m, path, res) {
        if (m.IC) {
            res.push({ _propPath_: path, v: b, m: m });
            var a = self.getBoundValue(b);
            for (var i = 0; i < a.length; i++) {
                _getSubPropertiesPathes_(a[i], getElementMapping(m), path + "[" + i + "]", res);
            }
        } else if (m.SPM.length > 0) {
            for (var j = 0; j < m.SPM.length; j++) {
                _getSubPropertiesPathes_(b[m.SPM[j].PP], m.SPM[j], joinPropertyPath(path, m.SPM[j].PP), res);
            }
        } else {
            res.push({ _propPath_: path, v: b, m: m });
        }
        return res;
    };

    var getEntries = function (binding) {
        return _getSubPropertiesPathes_(binding.o, binding.m, "", []);
    };

    var findEntry = function (binding, match) {
        var entries = getEntries(binding);
        for (var i = 0; i < entries.length; i++) {
            if (match(entries[i])) {
                return entries[i];
            }
        }
        return null;
    };

    var _registerForChanges_ = function (b) {
        self.observeBoundValue(b, function () {
            if (!isApplyingServerChanges) {
                onBoundValueChanged(b);
            }
        });
        return b;
    };

    var addBoundProperties = function (o, mappings) {
        for (var i = 0; i < mappings.length; i++) {
            o[mappings[i].PP] = _createObject_(mappings[i]);
        }
        return o;
    };

    /*--- Creates the bound value, array or object of properties of a mapping, watched for changes. ---*/
    var _createObject_ = function (m) {
        if (m.IC) {
            return _registerForChanges_(self.createBoundArray([]));
        }
        if (m.SPM.length > 0) {
            return addBoundProperties({}, m.SPM);
        }
        return _registerForChanges_(self.createBoundValue(null));
    };

    var _getFixedValueForSend_ = function (v) {
        return v === null || v === undefined ? "" : String(v);
    };

    var _createPropertyPathNotification_ = function (e) {
        return { PropertyPath: e._propPath_, NewValue: _getFixedValueForSend_(self.getBoundValue(e.v)) };
    };

    var _sendAjaxPost_ = function (data, callback) {
        var request = new XMLHttpRequest();
        request.open("POST", "_ApplicationRootContentUrl_/webBindingHandler", true);
        request.setRequestHeader("Content-Type", "application/x-www-form-urlencoded");
        request.onreadystatechange = function () {
            if (request.readyState === 4 && callback) {
                callback(request);
            }
        };
        request.send("pageId=" + encodeURIComponent(self.pageId) + data);
    };

    var sendNotification = function (requestId, name, notification) {
        _sendAjaxPost_("&requestId=" + requestId + "&" + name + "=" + encodeURIComponent(JSON.stringify([notification])));
    };

    var _sendPropertiesChangeNotification_ = function (binding, e) {
        sendNotification("propertiesChangeNotification", "propertiesNotification",
            { BindingId: binding._bindingId_, PropertiesNotifications: [_createPropertyPathNotification_(e)] });
    };

    /*--- Sends the counts of the array at e and of the arrays in its elements, outer first, and the values of its elements' properties. ---*/
    var _sendArraysChangeNotification_ = function (binding, e) {
        var entries = getEntries(binding);
        var collections = [];
        var values = [];
        for (var i = 0; i < entries.length; i++) {
            var path = entries[i]._propPath_;
            if (path === e._propPath_ || path.indexOf(e._propPath_ + "[") === 0) {
                if (entries[i].m.IC) {
                    collections.push({ PropertyPath: path, NewCount: self.getBoundValue(entries[i].v).length, PropertiesNotifications: [] });
                } else {
                    values.push(_createPropertyPathNotification_(entries[i]));
                }
            }
        }
        /*--- The server sets the collections in order, so every element exists when the values of the last one are set. ---*/
        collections[collections.length - 1].PropertiesNotifications = values;
        sendNotification("collectionsChangeNotification", "collectionsNotification",
            { BindingId: binding._bindingId_, CollectionsNotifications: collections });
    };

    var onBoundValueChanged = function (b) {
        for (var i = 0; i < _rootBindingObjects_.length; i++) {
            var e = findEntry(_rootBindingObjects_[i], function (x) { return x.v === b; });
            if (e) {
                if (e.m.IC) {
                    _sendArraysChangeNotification_(_rootBindingObjects_[i], e);
                } else {
                    _sendPropertiesChangeNotification_(_rootBindingObjects_[i], e);
                }
                return;
            }
        }
    };

    var _applyServerPropertyChange_ = function (e, newValue) {
        self.setBoundValue(e.v, newValue);
    };

    var _applyServerCollectionChange_ = function (e, newCount) {
        var a = self.getBoundValue(e.v);
        if (a.length !== newCount) {
            a = a.slice(0, newCount);
            while (a.length < newCount) {
                a.push(_createObject_(getElementMapping(e.m)));
            }
            self.setBoundValue(e.v, a);
        }
    };

    /*--- Applies the server values: the collections first, outer before inner, so that their elements exist for their values. ---*/
    var _applyServerChangesResponse_ = function (responses) {
        isApplyingServerChanges = true;
        try {
            for (var i = 0; i < responses.length; i++) {
                var values = responses[i].PropertiesValues.slice(0);
                values.sort(function (x, y) {
                    return (y.IsCollection - x.IsCollection) || (x.SubPropertyPath.length - y.SubPropertyPath.length);
                });
                for (var j = 0; j < _rootBindingObjects_.length; j++) {
                    if (_rootBindingObjects_[j]._bindingId_ === responses[i].BindingId) {
                        applyServerValues(_rootBindingObjects_[j], values);
                    }
                }
            }
        } finally {
            isApplyingServerChanges = false;
        }
    };

    var applyServerValues = function (binding, values) {
        for (var i = 0; i < values.length; i++) {
            var path = values[i].SubPropertyPath;
            var e = findEntry(binding, function (x) { return x._propPath_ === path; });
            if (e && e.m.IC) {
                _applyServerCollectionChange_(e, parseInt(values[i].NewValue, 10));
            } else if (e) {
                _applyServerPropertyChange_(e, values[i].NewValue);
            }
        }
    };

    /*--- The long poll: each answer is applied, then acknowledged by the next request. ---*/
    var _requestServerChanges_ = function (lastChangesResult) {
        _sendAjaxPost_("&requestId=propertyChangeRequest&lastChangesResult=" + encodeURIComponent(lastChangesResult), function (request) {
            _handleServerChangesResult_(request, lastChangesResult);
        });
    };

    var _handleServerChangesResult_ = function (request, lastChangesResult) {
        if (request.status === 200) {
            _applyServerChangesResponse_(JSON.parse(request.responseText));
            _requestServerChanges_(request.responseText);
        } else {
            setTimeout(function () { _requestServerChanges_(lastChangesResult); }, 1000);
        }
    };

    self.beginServerChangesRequests = function () {
        _requestServerChanges_("[]");
    };

    self.addBindingMapping = function (bindingId, clientObject, mapping) {
        _rootBindingObjects_.push({ _bindingId_: bindingId, o: clientObject,
            m: mapping.PP === "" ? mapping : { PP: "", SPM: [mapping], CEM: [], IC: false } });
    };

    self.applyBindings = function () {
        for (var i = 0; i < _rootBindingObjects_.length; i++) {
            addBoundProperties(_rootBindingObjects_[i].o, _rootBindingObjects_[i].m.SPM);
        }
    };

    /*--- A new element for the bound array at client path p of the bound object o, for page code to push. ---*/
    self.createBoundObjectForPropertyPath = function (o, p) {
        for (var i = 0; i < _rootBindingObjects_.length; i++) {
            var e = _rootBindingObjects_[i].o === o ? findEntry(_rootBindingObjects_[i], function (x) { return x._propPath_ === p && x.m.IC; }) : null;
            if (e) {
                return _createObject_(getElementMapping(e.m));
            }
        }
        return null;
    };
}
