<!DOCTYPE html>
<html>
<head>
    <meta charset="utf-8" />
    <title>Fott</title>
</head>
<body>
    <div id="fott"></div>
    <script type="text/javascript">document.getElementById('fott').textContent = window.user ? window.user.strFullName : '';</script>
</body>
</html>
